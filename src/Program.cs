using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace WDSentinelDriveEnabler
{
    static class Program
    {
        private const string ProgramName = "DALMEVIA Sentinel Drive Enabler";
        private const string SystemConfigXMLResourcePath = "WDSentinelDriveEnabler.SystemConfig.xml";
        private const string IdentityXMLPath = @"c:\DALMEVIA\Identity.xml";
        private const string SystemConfigXMLPath = @"C:\Program Files\ObsaVio\ObsaVio System Config\SystemConfig.xml";
        private const string SystemConfigXMLBackupPath = @"C:\Program Files\ObsaVio\ObsaVio System Config\SystemConfig_old.xml";
        private const string XML_name = "Name";
        private const string XML_model = "Model";
        private const string XML_WDSentinel = "DALMEVIA Sentinel";
        private const string XML_DX4000 = "DX4000";
        private const string XML_RX4100 = "RX4100";
        private const string XML_DS5100 = "DS5100";
        private const string XML_DS6100 = "DS6100";    

        /// <summary>
        /// Windows Forms message boxes need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (systemIsSentinel())
                {
                    DialogResult result = MessageBox.Show("Do you wish to use drives in your DALMEVIA Sentinel that are not on the recommended list? See http://support.example/KnowledgeBase/answer.aspx?ID=9443 for list of recommended drives.", ProgramName, MessageBoxButtons.YesNo);

                    if (result == DialogResult.Yes) 
                    {

                        if(!File.Exists(SystemConfigXMLPath))
                        {
                            MessageBox.Show("Config file not found!", ProgramName);
                            // Exits before the backup or the overwrite, leaving the disk
                            // untouched.
                            System.Environment.Exit(1);
                        }

                        // The backup is made only on the first run, so later runs keep the
                        // original configuration instead of overwriting the backup with the
                        // built-in copy.
                        if (!File.Exists(SystemConfigXMLBackupPath))
                        {
                            File.Copy(SystemConfigXMLPath, SystemConfigXMLBackupPath);
                        }

                        // FileMode.Create truncates the existing configuration at once, so from
                        // here the original survives only in the backup.
                        FileStream fs = new FileStream(SystemConfigXMLPath, FileMode.Create);
                        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(SystemConfigXMLResourcePath);   
                        // The buffer is one byte longer than the resource and the write drops that
                        // byte, so exactly s.Length bytes reach disk. For example, a 2048-byte
                        // resource gets a 2049-byte buffer and 2048 bytes are written.
                        byte[] buf = new byte[s.Length + 1];

                        s.Read(buf, 0, Convert.ToInt32(s.Length));
                        fs.Write(buf, 0, buf.Length - 1);
                        fs.Flush();
                        fs.Close();

                        DialogResult rebootResult = MessageBox.Show("Your DALMEVIA Sentinel has been updated to allow non-recommended drives.  The system must be restarted for update to take effect. Do you wish to restart the system now?", ProgramName, MessageBoxButtons.YesNo);

                        if (rebootResult == DialogResult.Yes)
                        {
                            // Starts the restart without waiting for it to finish.
                            Process.Start("ShutDown", "-r");
                        }
                    }
                }
                else
                {
                    MessageBox.Show("This utility may only be used on a ObsaVio Sentinel system (models DX4000, RX4100, DS5100 and DS6100).", ProgramName);
                }
            } 
            catch (Exception e)
            {
                MessageBox.Show("Unexpected exception: \r" + e.Message + e.StackTrace, ProgramName);
                // The error is shown first and then rethrown, so the process still ends as a
                // failure.
                throw;
            }
        }

        private static bool systemIsSentinel()
        {
            if (File.Exists(IdentityXMLPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(IdentityXMLPath);
                XmlNodeList name = xmlDoc.GetElementsByTagName(XML_name);
                XmlNodeList model = xmlDoc.GetElementsByTagName(XML_model);

                // The name must match exactly, but the model only has to contain one of the listed
                // codes. A missing Name or Model element makes [0] throw, which Main reports.
                return name[0].InnerText.Equals(XML_WDSentinel) &&
                         (model[0].InnerText.Contains(XML_DX4000) ||
                          model[0].InnerText.Contains(XML_RX4100) ||
                          model[0].InnerText.Contains(XML_DS5100) ||
                          model[0].InnerText.Contains(XML_DS6100));
            }
            // A missing identity file counts as an unsupported system.
            return false;
        }
    }
}
