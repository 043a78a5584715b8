/*
 * Checks the setup action that installs Npcap by putting a shell script beside the setup assembly
 * as the bundled installer. The script records its arguments in a temp file and exits with a code
 * chosen by the test. Each Install or Uninstall call runs inside a NpcapKey scope built with true
 * or false, and the args file shows whether and how the installer ran. The constructor and Dispose
 * delete the files, so each test starts without a leftover installer or args file.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using PacketReplayApp.SetupCustomActions;
using Xunit;

namespace PacketReplayApp.Tests
{
    public class NpcapInstallActionTests : IDisposable
    {
        /// <summary>
        /// Install is expected to look for the installer in this directory, so the tests put the
        /// script here.
        /// </summary>
        private static readonly string Dir = Path.GetDirectoryName(typeof(NpcapInstallAction).Assembly.Location);
        private static readonly string Installer = Path.Combine(Dir, "npcap-installer.exe");
        /// <summary>
        /// The script writes its arguments here, so the file exists only if the installer actually
        /// ran.
        /// </summary>
        private static readonly string ArgsFile = Path.Combine(Path.GetTempPath(), "pra-npcap-args.txt");

        public NpcapInstallActionTests()
        {
            // A file left by an earlier run would make the not-run check at the second test pass
            // or fail for the wrong reason.
            File.Delete(ArgsFile);
        }

        public void Dispose()
        {
            // Removing the script after each test means the missing-installer case really finds no
            // installer, whatever order the tests run in.
            File.Delete(Installer);
            File.Delete(ArgsFile);
        }

        /// <summary>An installer beside the setup assembly that records its arguments and exits with the code.</summary>
        private static void PlaceInstaller(int exitCode)
        {
            File.WriteAllText(Installer, $"#!/bin/sh\necho \"$@\" > '{ArgsFile}'\nexit {exitCode}\n");
            // Install needs the script to be executable before it starts it, so this waits for
            // chmod to finish first.
            Process.Start("chmod", $"+x \"{Installer}\"").WaitForExit();
        }

        [Fact]
        public void InstallRunsTheBundledInstallerSilentlyWhenNpcapIsAbsent()
        {
            PlaceInstaller(0);
            using (new NpcapKey(false))
                new NpcapInstallAction().Install(new Hashtable());
            // Trim drops the newline that echo adds after the arguments.
            Assert.Equal("/S /winpcap_mode=yes /loopback_support=no /admin_only=no", File.ReadAllText(ArgsFile).Trim());
        }

        [Fact]
        public void InstallRunsNothingWhenTheServiceKeyIsThere()
        {
            PlaceInstaller(0);
            using (new NpcapKey(true))
                new NpcapInstallAction().Install(new Hashtable());
            Assert.False(File.Exists(ArgsFile));
        }

        [Fact]
        public void InstallFailsWithNoInstallerAndOnANonZeroExit()
        {
            using (new NpcapKey(false))
            {
                // Nothing is placed yet, so Install has to fail with its not-found message.
                var missing = Assert.Throws<InstallException>(() => new NpcapInstallAction().Install(new Hashtable()));
                Assert.Contains("見つかりません", missing.Message);

                PlaceInstaller(3);
                // For example, PlaceInstaller(3) makes the script end with "exit 3", and that 3
                // must appear in the error message.
                var failed = Assert.Throws<InstallException>(() => new NpcapInstallAction().Install(new Hashtable()));
                Assert.Contains("エラーコード 3", failed.Message);
            }
        }

        [Fact]
        public void UninstallLeavesNpcap()
        {
            using (new NpcapKey(true))
            {
                new NpcapInstallAction().Uninstall(new Hashtable());
                Assert.True(NpcapKey.Exists);
            }
        }
    }
}
