/*
 * Declares navigation to a venue by path or to a panel by form state.
 */
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    public interface IBrowserNavigator
    {
        bool NavigateToVenue(string venuePath);
        bool NavigateToPanel(FormState formState);
    }
}
