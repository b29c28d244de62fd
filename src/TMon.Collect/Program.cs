using System;
using System.Linq;
using System.Security.Principal;

namespace CU
{
    class Program
    {
        static void Main(string[] args)
        {
            
            string sCurrentUser = GetLogonUser();
            ProcessExtensions.WriteToTxt(sCurrentUser);
        }





        /// <summary>  
        /// Gets logon user. This solution works both for TS session and normal Windows session  
        /// </summary>  
       
        public static string GetLogonUser()
        {
            // Find current user SessionId  
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var currentSessionId = process.SessionId;
            // Find the initial explorer.exe for the current session  
            var explorerProcess = System.Diagnostics.Process.GetProcesses().Where(p => p.SessionId == currentSessionId && p.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (explorerProcess == null)
            {
                // Nothing has been found return the Current Windows user  
                return WindowsIdentity.GetCurrent().Name;
            }

            // If we've found explorer.exe return it's owner - this is current interactive logon user  
            return explorerProcess.GetIdentity().Name;
        }


        static string GetWindowsLogonUser()
        {
            var currentWindowsUser = WindowsIdentity.GetCurrent().Name;
            var owner = currentWindowsUser;

            try
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();

                ProcessExtensions.WriteToTxt("Current Process: " + process.ProcessName);
                ProcessExtensions.WriteToTxt("Current Process User: " + currentWindowsUser);

                var parent = process.Parent();
                while (parent != null && String.Compare(owner, currentWindowsUser, true) == 0)
                {
                    owner = parent.GetOwner();

                    ProcessExtensions.WriteToTxt("Parent process Name: " + parent.ProcessName);
                    ProcessExtensions.WriteToTxt("Parent process user Name: " + owner);
                    parent = parent.Parent();
                }
            }


            catch (ArgumentException argument)
            {
                
                ProcessExtensions.WriteToTxt(argument.ToString());
            }
            return owner;
        }



    }
}
