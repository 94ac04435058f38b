using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Defines methods that hosts implement for displaying forms on notice.
    /// FormState objects implement queryable characteristics for hosing a form.
    /// FormProxy objects implement what is required for hosting a form,
    /// that also implements the IFormCaller (and _query_ methods).
    /// </summary>
    public interface ISimpleFormHost
    {
        /// <summary>
        /// Attempts to host the form as specified by the FormProxy argument.
        /// </summary>
        /// <param name="formProxy">FormProxy object that provides the context for hosting the form.</param>
        void HostForm(FormProxy formProxy);

        /// <summary>
        /// Attempts to host the form as specified by the FormState argument.
        /// </summary>
        /// <param name="formState">FormState object that contains (exhibits) parameters for hosting the form.</param>
        void HostForm(FormState formState);
    }
}
