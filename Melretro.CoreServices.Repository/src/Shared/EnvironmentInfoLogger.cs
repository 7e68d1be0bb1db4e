/*
 * Writes one info line each for the program name, command line, working directory, machine and
 * user, operating system and processors, and runtime version, reading them from Assembly and
 * Environment when called.
 */
using System;
using System.Reflection;
using TracerX;

namespace Melretro.SQLelements.Common.Diagnostics
{
    /// <summary>
    /// Writes facts about the process and machine to the log at start-up.
    /// </summary>
    public static class EnvironmentInfoLogger
    {
        private static readonly Logger LogX = Logger.GetLogger("EnvironmentInfoLogger");

        public static void Log()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            // GetEntryAssembly returns null when unmanaged code started the process, so a
            // placeholder is logged instead.
            LogX.InfoFormat("Program: {0}", entry != null ? entry.GetName().ToString() : "(unknown)");
            LogX.InfoFormat("Command line: {0}", Environment.CommandLine);
            LogX.InfoFormat("Current directory: {0}", Environment.CurrentDirectory);
            LogX.InfoFormat("Machine: {0}, user: {1}\\{2}, interactive: {3}", Environment.MachineName, Environment.UserDomainName, Environment.UserName, Environment.UserInteractive);
            // A 64-bit OS with a 32-bit process shows the process runs under WOW64.
            LogX.InfoFormat("OS: {0}, 64-bit OS: {1}, 64-bit process: {2}, processors: {3}", Environment.OSVersion, Environment.Is64BitOperatingSystem, Environment.Is64BitProcess, Environment.ProcessorCount);
            LogX.InfoFormat("CLR: {0}", Environment.Version);
        }
    }
}
