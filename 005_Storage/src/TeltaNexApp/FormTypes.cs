namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// How the program shows device and control forms.
    /// </summary>
    public enum FormTypes
    {
        FormPopup
    }
}
