using System.Runtime.Remoting;


namespace TELTANEX.VALRIBEX.SQLSrvrInstall
{
    // Error codes for installing and uninstalling a SQL Server Express instance.
    
    public enum InstallErrors
    {
        /// <summary>
        /// Every code has an explicit number. Keep existing values unchanged and give new codes the
        /// next unused number, because zero alone means success.
        /// </summary>
        NoError=0,							// no error on the environment verify.
        SqlServerInstallError=1,			// Error installing making instance found in xml file. 
        SqlServerInstanceError=2,			// Error retrieving the named instance info from the xml file.
        SqlServerNoSQLCmdError = 3,         // SQLCMD.exe not found in path
        ExeProcessLoadError=4,				// Error starting the installer/uninstaller.
        ExeProcessFileNotFoundError = 5,    // The SqlServerInstaller program can't be found.
        GenericException=6,					// Exceptions other than the one we knew about were thrown.
    }
}
