/*
 * The Windows process guard (ClerkServices.ProcessGuard): on construction it puts the client's own
 * process into a Job Object that kills every process in the job when its last handle closes. The
 * processes the client starts afterwards (the agent server, runtimes, tools) join the job, so when
 * the client exits, even by a crash, Windows ends them too. The guard holds the job handle for the
 * life of the process; a failure is logged and leaves the client unguarded.
 */
using System;
using System.Runtime.InteropServices;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public sealed class WindowsProcessGuard : IProcessGuard
    {
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            public IO_COUNTERS IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string? lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr hJob, int infoClass,
            ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION info, int cbInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Never closed: the job must live exactly as long as the client's process, and Windows
        /// closes it when the process ends.
        /// </summary>
        private readonly IntPtr _job;

        public WindowsProcessGuard()
        {
            try
            {
                _job = CreateJobObject(IntPtr.Zero, null);
                if (_job == IntPtr.Zero)
                    throw new InvalidOperationException("CreateJobObject failed, error " + Marshal.GetLastWin32Error());

                var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                info.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
                if (!SetInformationJobObject(_job, JobObjectExtendedLimitInformation, ref info,
                        Marshal.SizeOf<JOBOBJECT_EXTENDED_LIMIT_INFORMATION>()))
                    throw new InvalidOperationException("SetInformationJobObject failed, error " + Marshal.GetLastWin32Error());

                if (!AssignProcessToJobObject(_job, GetCurrentProcess()))
                    throw new InvalidOperationException("AssignProcessToJobObject failed, error " + Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                LogService.Error("[ProcessGuard] " + ex.Message);
            }
        }
    }
}
