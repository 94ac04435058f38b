using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    public static class TeltaNexStorage
    {
        private static ISimpleApplication _app = null;
        
        public static ISimpleApplication App
        {
            get { return _app; }
            set { _app = value; }
        }

        public static bool IsDirty
        {
            get
            {
                if (_app != null)
                {
                    return _app.IsDirty;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                //guard against extra set. When NetworkView sets GUI to dirty,
                //NodeCollection set this.IsDirty = true, Which sets TELTANEXStorageComponent to dirty...
                //Making Desktop always dirty on every entry to the desktop 
                if (_app != null && !TELTANEX.VALRIBEX.TeltaNexApp.TeltaNexApplication.RunningStandaloneKioskMode)
                {
                    _app.IsDirty = value;
                }
            }
        }

    }
}
