using System;
using System.Collections.Generic;
using System.Text;
using TELTANEX.VALRIBEX.SQLSrvrInstall;
using System.Windows.Forms;
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// Wrapper class to dispatch the install from the TeltaNex library
    /// </summary>
    static public class SQLInstaller
    {
        /// <summary>
        /// Helper method to remove the Sql Express server from the
        /// The machine.
        /// </summary>
        static public void RemoveSQLServer()
        {
            EmbeddedInstall ei = new EmbeddedInstall();
            // remove the SQL Express instance but leave the database that
            // It has already built
            ei.RemoveExpress();
        }

        static public void VerifyInstall()
        {
            EmbeddedInstall ei = new EmbeddedInstall();
            StringBuilder sb = new StringBuilder();

            if (ei.IsExpressInstalled())
            {
                sb.Append("SQL Express IS INSTALLED\n");
            }
            else
            {
                sb.Append("SQL Express IS NOT INSTALLED\n");
            }
            // Finds a credential that allows login.
            List<DBCredentials> lc = ei.FindCredentails();
            // how ever if we can not find with the included credentials
            // check for an existing credentials
            foreach (DBCredentials creds in lc)
            {
                // Adds one line per credential, so with several credentials the message can hold
                // both results.
                if (ei.FindSystemArchitectDatabase(creds, true))
                {
                    sb.Append("The System Architect Event Log Table HAS BEEN CREATED.\n");
                }
                else
                {
                    sb.Append("The System Architect Event Log Table HAS NOT BEEN CREATED.\n");
                }
            }
            // The message box blocks until dismissed, so the log entry is written only afterwards.
            MessageBox.Show(sb.ToString());

            Logger.append(sb.ToString(), Logger.ALL);
        }
        /// <summary>
        /// Used to configure the SQL Server 2005 Express syste. This method
        /// can be called multiple times and will not re-install multiple
        /// copies of the Microsoft Sql Server.
        /// 
        /// However it is a good idea to call this method once upon program start
        /// up, and not every time a RenriRa object is used.
        /// </summary>
        /// <returns>returns an InstallErrors code</returns>
        static public int InstallSQLServer()
        {
            int ret = 0;
            bool foundSA = false;
            EmbeddedInstall ei = new EmbeddedInstall();

            // Skipping the install when Express is already present is what makes repeated calls
            // harmless.
            if (!ei.IsExpressInstalled())
            {
                Logger.append( "SQL Express is NOT INSTALLED........Installing", Logger.ALL);
                // install SQL Express, blocking call
                ret = ei.InstallExpress();
                // Only positive codes count as failure. Zero or a negative code goes on to the
                // database step.
                if (ret > 0)
                {
                    Logger.append("SQL Express install failed....exiting", Logger.ALL);
                    Logger.append(ret.ToString(), Logger.ALL);
                    return ret;
                }
            }
            // Finds a credential that allows login.
            List<DBCredentials> lc = ei.FindCredentails();
            // how ever if we can not find with the included credentials
            // check for an existing credentials
            foreach (DBCredentials creds in lc)
            {
                if (!ei.FindSystemArchitectDatabase(creds, true))
                {
                    Logger.append( "The System Architect Event Log Table HAS NOT BEEN CREATED. .....Creating\n", Logger.ALL);
                    // build database
                    ret = ei.InstallDatabase(creds);
                    if (ret == 0)
                    {
                        // build event log table
                        ret = ei.InstallTable(creds, "CreateEventLogTable.sql");
                        if (ret == 0)
                        {
                            // don't use return as other credentials could fix this up
                            // but even try to update the database, test it.
                            if (ei.FindSystemArchitectDatabase(creds, true))
                            {
                                Logger.append("System Architect database created, event log table created", Logger.ALL);
                                foundSA = true;
                            }
                            else
                            {
                                Logger.append("Installer failure event log table not found", Logger.ALL);
                            }
                        }
                        else
                        {
                            Logger.append("Installer failure to add event log to database.", Logger.ALL);
                        }
                    }
                    else
                    {
                        // Enum.GetName gives null for a code that is not an InstallErrors member,
                        // and string.Format then prints it as an empty name.
                        string status = string.Format("Installer failure {0}:{1}", ret.ToString(), Enum.GetName(typeof(InstallErrors), ret));
                        Logger.append(status, Logger.ALL);
                    }
                }
                else
                {
                    Logger.append("System Architect database created, event log table created", Logger.ALL);
                    foundSA = true;
                    // Reset the code here, because an earlier credential may have left a failure
                    // code in ret even though this one found the database.
                    ret = 0;
                }
                // Stop at the first credential that has or now has the database, so later
                // credentials never try to create it again.
                if (foundSA)
                {
                    break;
                }
            }
            // Holds the result for the last credential tried. With an empty credential list the
            // loop is skipped, and ret keeps the value from the Express check: 0, or whatever
            // non-positive code InstallExpress returned.
            return ret;
        }
        /// <summary>
        /// Used to programatically verify that sql server express is installed.
        /// THIS METHOD DOES NOT INSTALL ANY SOFTWARE OR CONFIGURE
        /// DATABASES.
        /// </summary>
        /// <returns></returns>
        static public bool IsSqlServerInstalled()
        {
            EmbeddedInstall ei = new EmbeddedInstall();
            return ei.IsExpressInstalled();
        }

        /// <summary>
        /// Shows a wait message and starts a background worker.
        /// </summary>
        /// <returns></returns>
        static public bool InstallWorker()
        {
            // The message box blocks, so the worker starts only after the user closes it.
            MessageBox.Show("Please wait as a vital component is configured");
            BackgroundWorker bw = new BackgroundWorker();
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(installThread_RunWorkerCompleted);
            bw.RunWorkerAsync();

            // RunWorkerAsync returns at once, so this result never reflects the background work.
            // The method always returns false.
            return false;
        }

        static void installThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }
    }
}
