/*
 * Round-trips elevator command lines through ElevatorArguments, checks proxy options, settings
 * files, the open-file pipe handshake, the installation log and installation folder lookup.
 * Settings, logs and installation folders land under the fresh profile that TestHome sets up
 * before any test runs, so a test that expects nothing saved yet depends on that profile.
 * Temporary folders come from Directory.CreateTempSubdirectory, and the open-file test copies
 * /bin/sleep, so it needs a system that has that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AssemblySuite.Elevator;
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Shell;
using AssemblySuite.Elevator.Utilities;
using Xunit;

namespace AssemblySuite.Tests
{
    public class ElevatorTests
    {
        private const string ProxyServer = "http://proxy.example:8080";

        [Fact]
        public void CommandLine_IsReadBackFromToString()
        {
            var proxy = new ProxySettings { Server = ProxyServer, UserName = "user", Password = "secret" };
            var arguments = new ElevatorArguments(new[]
            {
                "--install", "--Repair", "--Global", "--CallingPid", "42",
                "--CallingProcessPath", @"C:\Users\John Smith\AppData\Local\RALVOVIA\AssemblySuite\Elevator.exe",
                "--SetVersion", "2.4.1", "--CleanUpItems", "\"C:\\old dir;;C:\\old.exe\"",
                "--Proxy", ProxySettingsSerialization.Serialize(proxy),
                "--TargetVersion", "3.0.0", "--OpenFile", @"C:\my files\a.asm", "--Product", "assemblysuite"
            });

            // The arguments are written back out with ToString and split again, so each assertion
            // below checks that a value survives a full write-and-read cycle.
            var readBack = new ElevatorArguments(SplitCommandLine(arguments.ToString()));

            Assert.True(readBack.IsInstallation && readBack.IsRepair);
            // Although --Global was passed in, the assertion expects IsGlobal to be false after
            // the round trip.
            Assert.False(readBack.IsGlobal);
            Assert.Equal(42, readBack.CallingPid);
            Assert.Equal(arguments.CallingProcessPath, readBack.CallingProcessPath);
            Assert.Equal("2.4.1", readBack.Version);
            // The quoted value is split on semicolons with empty items kept: "C:\old
            // dir;;C:\old.exe" gives three items, the middle one empty.
            Assert.Equal(new[] { @"C:\old dir", "", @"C:\old.exe" }, readBack.CleanUpItems);
            Assert.Equal((ProxyServer, "secret"), (readBack.ProxySettings.Server, readBack.ProxySettings.Password));
            // The password still comes back through readBack, but the plain serialized proxy must
            // not appear anywhere in the written command line.
            Assert.DoesNotContain(ProxySettingsSerialization.Serialize(proxy), arguments.ToString());
            Assert.Equal("3.0.0", readBack.TargetVersion);
            Assert.Equal(@"C:\my files\a.asm", readBack.OpenFilePath);
            // The lower-case "assemblysuite" on input still maps to the enum value, so product
            // matching ignores case.
            Assert.Equal(RalvoviaProduct.AssemblySuite, readBack.ProductOverride);
            // A --CleanUpItems option with no value after it yields an empty list, not an
            // exception.
            Assert.Empty(new ElevatorArguments(new[] { "--CleanUpItems" }).CleanUpItems);
        }

        [Fact]
        public void StartArguments_AreReadBackByTheNextElevator()
        {
            // Each Arguments helper yields a ready command-line fragment; joining them with spaces
            // must give a line the next elevator parses back.
            var commandLine = string.Join(" ",
                Arguments.CallingPid(4711),
                Arguments.CallingProcessPath(@"C:\Program Files\RALVOVIA\AssemblySuite\Elevator.exe"),
                Arguments.ToAssemblySuiteProxyArguments(new ProxySettings { Server = ProxyServer }),
                Arguments.OpenFilePath(@"C:\my files\a.asm"),
                "--Product AssemblySuite");

            var readBack = new ElevatorArguments(SplitCommandLine(commandLine));

            Assert.Equal(4711, readBack.CallingPid);
            Assert.Equal(@"C:\Program Files\RALVOVIA\AssemblySuite\Elevator.exe", readBack.CallingProcessPath);
            // A proxy given only a server comes back as a WebProxy that uses the default
            // credentials.
            Assert.True(((WebProxy)readBack.GetProxy()).UseDefaultCredentials);
            Assert.Equal(@"C:\my files\a.asm", readBack.OpenFilePath);
            Assert.Equal(RalvoviaProduct.AssemblySuite, readBack.ProductOverride);
            // No proxy, or a proxy without a server, contributes nothing to the command line.
            Assert.Empty(Arguments.ToAssemblySuiteProxyArguments(null) + Arguments.ToAssemblySuiteProxyArguments(new ProxySettings()));
            Assert.Empty(Arguments.OpenFilePath(null));
        }

        [Fact]
        public void ProxyOptions_PlainAndEncryptedGiveTheProxy_AndAnUnreadableValueKeepsTheEarlierOne()
        {
            var serialized = ProxySettingsSerialization.Serialize(new ProxySettings { Server = ProxyServer, UserName = "user", Password = "secret", Domain = "corp" });

            // The second --Proxy value cannot be parsed, so the proxy from the first one must stay
            // in force.
            var plain = new ElevatorArguments(new[] { "--Proxy", serialized, "--Proxy", "not-a-proxy" });
            // The encrypted option follows the same rule, with both values passed through Encrypt.
            var encrypted = new ElevatorArguments(new[] { "--ProxyEncrypted", Encrypt(serialized), "--ProxyEncrypted", Encrypt("not-a-proxy") });

            foreach (var arguments in new[] { plain, encrypted })
            {
                var proxy = (WebProxy)arguments.GetProxy();
                var credentials = (NetworkCredential)proxy.Credentials;
                Assert.Equal(new Uri(ProxyServer), proxy.Address);
                Assert.Equal(("user", "secret", "corp"), (credentials.UserName, credentials.Password, credentials.Domain));
            }

            // A plain serialized value under --ProxyEncrypted cannot be decrypted, so no proxy
            // results.
            Assert.Null(new ElevatorArguments(new[] { "--ProxyEncrypted", serialized }).GetProxy());
        }

        [Fact]
        public void InstallParameters_ComeFromTheSettingsFileInTheCurrentDirectory()
        {
            var previousDirectory = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in the finally block below
            // to leave other tests unaffected.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                // This runs before the settings file exists, giving the defaults the assertions
                // below compare against.
                var withoutFile = DetermineInstallParameters.ForArguments(new ElevatorArguments(Array.Empty<string>()));
                File.WriteAllText(InstallAssemblySuiteSettingsPersistence.SettingsFileName, "{\"Product\":\"AssemblySuite\",\"TargetVersion\":\"2.4.1\",\"WebProxyServer\":\"" + ProxyServer + "\"}");
                var parameters = DetermineInstallParameters.ForArguments(new ElevatorArguments(new[] { "--Product", "AssemblySuite" }));

                Assert.Equal(RalvoviaProduct.AssemblySuite, withoutFile.Product);
                Assert.Null(withoutFile.InstallSettings.TargetVersion);
                Assert.Equal(RalvoviaProduct.AssemblySuite, parameters.Product);
                Assert.Equal(("2.4.1", ProxyServer), (parameters.InstallSettings.TargetVersion, parameters.InstallSettings.WebProxyServer));
                // The base path lies under the "me" profile because TestHome pointed HOME there.
                Assert.Equal(Path.Combine(TestHome.Users, "me", ".local", "share", "RALVOVIA", "AssemblySuite"), parameters.BasePath);
            }
            finally
            {
                Directory.SetCurrentDirectory(previousDirectory);
            }
        }

        [Fact]
        public void SetVersionAndCleanUpItems_ArePersistedInTheStartSettings()
        {
            var persistence = new StartAssemblySuiteSettingsPersistence(RalvoviaProduct.AssemblySuite);
            // Nothing has been saved in the fresh test profile yet, so Load returns null.
            Assert.Null(persistence.Load());

            var settings = persistence.LoadOrDefault();
            // LoadOrDefault falls back to version "0.0.0" when nothing is stored.
            Assert.Equal("0.0.0", settings.Version);
            settings.SetVersion("2.4.1");
            settings.SetCleanUpItems(new[] { @"C:\old dir", @"C:\old.exe" });
            persistence.Save(settings);

            // A new persistence instance reads the saved settings back, so the values must come
            // from storage and not from the earlier object.
            var loaded = new StartAssemblySuiteSettingsPersistence(RalvoviaProduct.AssemblySuite).Load();
            Assert.Equal("2.4.1", loaded.Version);
            Assert.Equal(new[] { @"C:\old dir", @"C:\old.exe" }, loaded.CleanUpItems);
        }

        [Fact]
        public async Task OpenFile_AsksTheRunningInstance_WhichAnswersOkNoOrCancel()
        {
            var client = new NamedPipeClient(Logger.ForElevator(Directory.CreateTempSubdirectory().FullName));
            // No instance is running yet, so the query must answer false.
            Assert.False(client.QueryAppInstanceToLoadProject("a.asm"));

            // The copy of sleep is named like the application so that a process of that name
            // exists for 60 seconds.
            var executable = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AssemblySuite");
            File.Copy("/bin/sleep", executable);
            using (var instance = Process.Start(executable, "60"))
            {
                try
                {
                    // Each reply maps to the client's result: OK to true, NO to false, CANCEL to
                    // null.
                    foreach (var (reply, expected) in new (string, bool?)[] { ("OK", true), ("NO", false), ("CANCEL", null) })
                    {
                        // The pipe name ends in the started process's ID, and a new
                        // single-instance server is made for each round.
                        using (var server = new NamedPipeServerStream("AssemblySuiteOpenFilePipe" + instance.Id, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            // The server answers on the thread pool because
                            // QueryAppInstanceToLoadProject blocks until it gets a reply.
                            var request = Task.Run(() => AnswerOnce(server, reply));
                            Assert.Equal(expected, client.QueryAppInstanceToLoadProject("/projects/a b.asm"));
                            // The request line is "LOAD_FILE:" followed by the path, with its
                            // space kept.
                            Assert.Equal("LOAD_FILE:/projects/a b.asm", await request);
                        }
                    }
                }
                finally
                {
                    // Killing the process in finally stops sleep from lingering if an assertion
                    // fails.
                    instance.Kill();
                }
            }
        }

        [Fact]
        public void Log_AppendsTaggedLinesToTheInstallationLog_AndAFailedWriteIsIgnored()
        {
            // The base path does not exist yet; the log file being readable later shows that
            // logging creates it.
            var basePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "AssemblySuite");
            var logger = Logger.ForElevator(basePath);

            logger.Log("Start application");
            logger.Log("Unhandled Exception", new InvalidOperationException("boom"));
            // A plain file named "file" blocks any directory beneath it, so the next log call
            // cannot write and must not throw.
            File.WriteAllText(Path.Combine(basePath, "file"), string.Empty);
            Logger.ForElevator(Path.Combine(basePath, "file", "AssemblySuite")).Log("cannot be written");

            var lines = File.ReadAllLines(Path.Combine(basePath, "AssemblySuite_Installation.log"));
            // Each line starts with a date and time and the [ELEVATOR] tag.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[ELEVATOR\] Start application$", lines[0]);
            Assert.EndsWith(" [ELEVATOR] Unhandled Exception", lines[1]);
            // The exception message goes on the line after the tagged text.
            Assert.Equal("boom", lines[2]);
        }

        [Fact]
        public void InstallationDirRegex_MatchesVersionFoldersOnly()
        {
            // Two to four numeric parts are accepted, with or without the "release-" prefix.
            foreach (var name in new[] { "2.4.1", "release-2.4.1", "10.0", "1.2.3.4" })
            {
                Assert.Matches(Constants.InstallationDirRegex, name);
            }

            // A single number, five parts, a suffix, another prefix or a bare prefix must not
            // match.
            foreach (var name in new[] { "empty", "de", "Libs", "x64", "2", "release-", "2.4.1-beta", "old-2.4.1", "1.2.3.4.5" })
            {
                Assert.DoesNotMatch(Constants.InstallationDirRegex, name);
            }
        }

        [Fact]
        public void InstallationDirectoryForAllUsers_IsFoundInEveryProfileThatHasIt()
        {
            // A second profile beside "me" gets the installation folder, while "without" has only
            // the profile folder.
            var other = Path.Combine(TestHome.Users, "other", ".local", "share", "RALVOVIA", "AssemblySuite");
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(Path.Combine(TestHome.Users, "without"));

            // Finding "other" shows that the lookup scans every profile under the users folder,
            // not just the current one.
            var found = new InstallationPaths(RalvoviaProduct.AssemblySuite).GetInstallationDirectoryForAllUsers().Select(d => d.FullName).ToList();

            Assert.Contains(other, found);
            Assert.DoesNotContain(found, d => d.StartsWith(Path.Combine(TestHome.Users, "without")));
        }

        /// <summary>
        /// Splits a command line as Windows does for quoted tokens without inner quotes.
        /// </summary>
        private static string[] SplitCommandLine(string commandLine)
        {
            // Each match is either a quoted run or a run of non-spaces, and Trim then strips the
            // quotes, so "C:\my files\a.asm" stays one token.
            return Regex.Matches(commandLine, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
        }

        private static string Encrypt(string serialized)
        {
            // Aes.Create defaults to CBC with PKCS7 padding; the result is Base64 text suitable
            // for a --ProxyEncrypted value.
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Constants.ProxyEncryptionKey, Constants.ProxyEncryptionIV))
            {
                var bytes = Encoding.UTF8.GetBytes(serialized);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static async Task<string> AnswerOnce(NamedPipeServerStream server, string reply)
        {
            await server.WaitForConnectionAsync();
            // The reader and writer are left undisposed because disposing either would close the
            // pipe stream they share.
            var request = await new StreamReader(server).ReadLineAsync();
            // AutoFlush sends the reply right away, so the client can read it before the server is
            // disposed.
            await new StreamWriter(server) { AutoFlush = true }.WriteLineAsync(reply);
            return request;
        }
    }
}
