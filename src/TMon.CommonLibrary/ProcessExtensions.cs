using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace CU
{
    public static class ProcessExtensions
    {
        public const int NO_ERROR = 0; //The operation completed successfully.
        public const int MIB_TCP_STATE_CLOSED = 1; //The TCP connection is closed.
        public const int MIB_TCP_STATE_LISTEN = 2; //The TCP endpoint is in the listening state.
        public const int MIB_TCP_STATE_SYN_SENT = 3; //The TCP connection is preparing to open.
        public const int MIB_TCP_STATE_SYN_RCVD = 4; //The TCP connection is preparing to close.
        public const int MIB_TCP_STATE_ESTAB = 5; //The TCP handshake is complete. The connection is established and data can be sent.
        public const int MIB_TCP_STATE_FIN_WAIT1 = 6; //The TCP connection is waiting for a connection termination request from the remote TCP endpoint or for an acknowledgement of the connection termination request that was sent previously.
        public const int MIB_TCP_STATE_FIN_WAIT2 = 7; //The TCP connection is waiting for a connection termination request from the remote TCP endpoint.
        public const int MIB_TCP_STATE_CLOSE_WAIT = 8; //The TCP connection is waiting for a connection termination request from the local user.
        public const int MIB_TCP_STATE_CLOSING = 9; //The TCP connection is waiting for a connection termination request acknowledgement from the remote TCP endpoint.
        public const int MIB_TCP_STATE_LAST_ACK = 10; //The TCP connection is waiting for an acknowledgement of the connection termination request sent to the remote TCP endpoint.
        public const int MIB_TCP_STATE_TIME_WAIT = 11; //The TCP connection is waiting for enough time to pass to ensure that the remote TCP endpoint received the acknowledgement of its connection termination request.
        public const int MIB_TCP_STATE_DELETE_TCB = 12; //The transmission control buffer (TCB) for the TCP connection is being deleted.
        private const int ERROR_NO_MORE_ITEMS = 259;

        #region Opening/Closing Process token
        public const int TOKEN_QUERY = 0x00000008;

        [DllImport("advapi32")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, // handle to process
                                    int DesiredAccess, // desired access to process
                            ref IntPtr TokenHandle); // handle to open access token

        [DllImport("kernel32")]
        static extern IntPtr GetCurrentProcess();
        #endregion

        [StructLayout(LayoutKind.Sequential)]
        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }



        [DllImport("advapi32", CharSet = CharSet.Auto)]
        extern static bool
        GetTokenInformation
        (
        IntPtr hToken,
        TOKEN_INFORMATION_CLASS
        tokenInfoClass,
        IntPtr TokenInformation,
        int tokenInfoLength,
        ref int reqLength
        );

        enum TOKEN_INFORMATION_CLASS : int
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }


        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr
        handle); // handle to open access token






        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private extern static bool LookupAccountSid(
            [param: In, MarshalAs(UnmanagedType.LPTStr)]
        string lpSystemName,
            IntPtr pSid,
            System.Text.StringBuilder Account,
            ref int cbName,
            System.Text.StringBuilder DomainName,
            ref int cbDomainName,
            ref int peUse);




        [DllImport("advapi32", CharSet=CharSet.Auto)]
        private extern static bool ConvertSidToStringSid(
        IntPtr pSID,
        [param: In, Out, MarshalAs(UnmanagedType.LPTStr)]
        ref string pStringSid);


        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private extern static bool
        ConvertStringSidToSid
        (
        [param: In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
        ref IntPtr pSID
        );



        private static Boolean ProcessHandleToSid(IntPtr processHandle, out IntPtr sid)
        {
            bool boolReturn = false;
            IntPtr tokenHandle = IntPtr.Zero;
            
            sid = IntPtr.Zero;

            if (OpenProcessToken(processHandle, TOKEN_QUERY, ref tokenHandle))
            {
                boolReturn = ProcessTokenToSid(tokenHandle, out sid);
                CloseHandle(tokenHandle);
            }
            return boolReturn;
        }



        private static Boolean ProcessTokenToSid(IntPtr token, out IntPtr sid)
        {
            bool boolReturn = false;
            
            IntPtr Buffer = Marshal.AllocHGlobal(256);
            sid = IntPtr.Zero;
            try
            {
                int InBuffer = 256;
                boolReturn = GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, Buffer, InBuffer, ref InBuffer);
                if (boolReturn == true)
                {
                    TOKEN_USER TokenUser = (TOKEN_USER)Marshal.PtrToStructure(Buffer, typeof(TOKEN_USER));
                    // The SID lies in Buffer, which is freed below: hand on a copy, which the caller frees.
                    byte[] sidBytes = new byte[new SecurityIdentifier(TokenUser.User.Sid).BinaryLength];
                    Marshal.Copy(TokenUser.User.Sid, sidBytes, 0, sidBytes.Length);
                    sid = Marshal.AllocHGlobal(sidBytes.Length);
                    Marshal.Copy(sidBytes, 0, sid, sidBytes.Length);
                }
                
            }
            finally
            {
                Marshal.FreeHGlobal(Buffer);
            }
            return boolReturn;
        }







        private static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);
            string processIndexedName = null;

            for (var index = 0; index < processesByName.Length; index++)
            {
                processIndexedName = index == 0 ? processName : processName + "#" + index;
                var processId = new PerformanceCounter("Process", "ID Process", processIndexedName);
                if ((int)processId.NextValue() == pid)
                {
                    return processIndexedName;
                }
            }

            return processIndexedName;
        }

        private static Process FindParentFromIndexedProcessName(string indexedProcessName)
        {
            WriteToTxt(indexedProcessName);
            var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            
            return Process.GetProcessById((int)parentId.NextValue());
        }

        public static Process Parent(this Process process)
        {
            return FindParentFromIndexedProcessName(FindIndexedProcessName(process.Id));
        }

        public static string GetOwner(this Process process)       
        {          
            IntPtr pSID = IntPtr.Zero;
            string accName = "Unknown"; 

            if (ProcessHandleToSid(process.Handle, out pSID))
            {
                ConvertSidToStringSid(pSID, ref accName);
                Marshal.FreeHGlobal(pSID);

                SecurityIdentifier sid = new SecurityIdentifier(accName);
                NTAccount user = (NTAccount)sid.Translate(typeof(NTAccount));
                accName = user.ToString();
            }

            return accName;
        }



        public static void WriteToTxt(string sInstances)
        {
            string sTEMP = Environment.GetEnvironmentVariable("TEMP");
            string fileNameResult = sTEMP + "\\cuResult.txt";
            sInstances.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {

                if (File.Exists(fileNameResult))
                {
                    File.Delete(fileNameResult);
                }

                File.AppendAllText(fileNameResult, sInstances + "\r\n");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }                       
        }


        public static WindowsIdentity GetIdentity(this Process p)
        {
            IntPtr token = IntPtr.Zero;

            try
            {
                OpenProcessToken(p.Handle, TOKEN_QUERY, ref token);
                return new WindowsIdentity(token);
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }




}
