using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window with devices online: the venue view shows the devices discovery adds to the venue, and
    /// which are online.
    /// </summary>
    public partial class MainWindow
    {
        private void InitializeOnline()
        {
            NodeCollectionManager.Instance.NodeAdded += delegate { RefreshVenueView(); };
            NodeCollectionManager.Instance.NodeOnline += delegate { RefreshVenueView(); };
            NodeCollectionManager.Instance.NodeOffline += delegate { RefreshVenueView(); };
        }
    }
}
