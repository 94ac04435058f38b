namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The queryable characteristics for hosting a form (ISimpleFormHost, IBrowserNavigator).
    /// </summary>
    public class FormState
    {
    }
}
