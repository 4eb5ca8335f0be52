using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TSVar2MVVar.Tests
{
    /// <summary>
    /// Job 1: the program in a terminal. It runs in a detached tmux session, answers are typed with
    /// send-keys and the screen is read with capture-pane.
    /// </summary>
    public class CheckTaskSequenceTests
    {
        /// <summary>
        /// The process ID keeps sessions of separate test runs apart; within one run the facts
        /// share this name, which works because test parallelization is off for the assembly.
        /// </summary>
        private readonly string session = "tsdep" + Environment.ProcessId;

        private string Tmux(params string[] arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("tmux") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            using (Process tmux = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall tmux while the test waits for it to exit.
                string output = tmux.StandardOutput.ReadToEnd();
                tmux.WaitForExit();
                // Null marks a failed tmux call; the has-session loop relies on it to see that the
                // session has ended.
                return tmux.ExitCode == 0 ? output : null;
            }
        }

        private string Screen()
        {
            // -S -300 takes in 300 lines of scrollback, so earlier prompts and results can still
            // be counted after the pane scrolls.
            return Tmux("capture-pane", "-p", "-S", "-300", "-t", session) ?? "";
        }

        private static int Count(string screen, string text)
        {
            // Gives the number of non-overlapping occurrences; an empty screen gives 0.
            return screen.Split(text).Length - 1;
        }

        private string WaitFor(string text, int times = 1)
        {
            // Polls every 200 ms for up to 60 s; times lets a caller wait for a text that is
            // already on the screen to appear again.
            for (DateTime end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(200))
            {
                string screen = Screen();
                if (Count(screen, text) >= times)
                {
                    return screen;
                }
            }
            // The final screen goes into the message, so a timeout shows what the program was
            // doing.
            throw new TimeoutException("No \"" + text + "\" on the screen:\n" + Screen());
        }

        private void Answer(string prompt, string text)
        {
            WaitFor(prompt);
            // -l types the text literally, so it is never read as a key name; Enter is sent on its
            // own as a key.
            Tmux("send-keys", "-t", session, "-l", text);
            Tmux("send-keys", "-t", session, "Enter");
        }

        /// <summary>
        /// Starts the program, types the six answers and returns the screen at the continue prompt;
        /// Y then runs the check again, and N ends the program.
        /// </summary>
        private (string First, string Again) Run(string server)
        {
            string program = Path.Combine(AppContext.BaseDirectory, "TSVar2MVVar.dll");
            Assert.NotNull(Tmux("new-session", "-d", "-s", session, "-x", "150", "-y", "50", "dotnet \"" + program + "\""));
            try
            {
                // An empty field keeps asking, and Backspace takes back the last key.
                WaitFor("Enter Domain FQDN :");
                // The first Enter sends an empty field, and the prompt must come back.
                Tmux("send-keys", "-t", session, "Enter");
                Tmux("send-keys", "-t", session, "-l", "corp.examplex");
                // BSpace removes the trailing x, so the domain checked later is corp.example.
                Tmux("send-keys", "-t", session, "BSpace", "Enter");
                Answer("Enter SCCM server FQDN :", server);
                Answer("Enter SCCM Sitecode :", "PS1");
                Answer("Enter SCCM Tasksequence PackageID :", "PS100010");
                Answer("Enter your User Name :", "admin");
                Answer("Enter your password :", "secret");
                string screen = WaitFor("Do you want to continue (Y / N ) :");
                // Y goes without Enter, so the continue prompt has to act on a single key.
                Tmux("send-keys", "-t", session, "Y");
                // The first prompt stays in scrollback, so the second run shows up as a second
                // occurrence.
                string again = WaitFor("Do you want to continue (Y / N ) :", 2);
                Tmux("send-keys", "-t", session, "N");
                // has-session fails once the program exits and tmux closes the session; 30 s is
                // the limit.
                for (DateTime end = DateTime.Now.AddSeconds(30); Tmux("has-session", "-t", session) != null; Thread.Sleep(200))
                {
                    Assert.True(DateTime.Now < end, "N did not end the program");
                }
                return (screen, again);
            }
            finally
            {
                // Runs even when a wait times out, so the next fact can create a session with the
                // same name.
                Tmux("kill-session", "-t", session);
            }
        }

        [Fact]
        public void ListsTheDistributionPointsTheItemsAndTheMissingItems()
        {
            (string screen, string again) = Run("sccm01.corp.example");

            Assert.Contains("Enter Domain FQDN : corp.example\n", screen);
            // Six stars for the six letters of "secret".
            Assert.Contains("Enter your password : ******\n", screen);
            int points = screen.IndexOf("Assigned distribution points");
            int items = screen.IndexOf("Items referenced in the tasksequence");
            int missing = screen.IndexOf("Items NOT found in atleast one");
            // IndexOf gives -1 when a heading is missing; the Substring calls below depend on this
            // order.
            Assert.True(points > 0 && items > points && missing > items, screen);

            // dp03 holds only the older version of PS100001, and PS100005 has no name.
            Assert.Contains("dp01.corp.example", screen.Substring(points, items - points));
            Assert.Contains("dp02.corp.example", screen.Substring(points, items - points));
            Assert.DoesNotContain("dp03", screen);
            Assert.DoesNotContain("PS100005", screen);
            string listed = screen.Substring(items, missing - items);
            Assert.Contains("PS100001 | PKG, DRV, OS, WinPE | Source Version :    5 | Configuration Manager Client", listed);
            Assert.Contains("PS100002 | PKG, DRV, OS, WinPE | Source Version :    2 | Windows 11 x64", listed);
            Assert.Contains("PS100004 |     APPLICATION     | Source Version :    4 | Notepad++", listed);
            string notFound = screen.Substring(missing);
            Assert.Contains("PS100003 | PKG, DRV, OS, WinPE | Source Version :    2 | Latitude Drivers", notFound);
            Assert.DoesNotContain("PS100001", notFound);
            Assert.DoesNotContain("PS100004", notFound);
            // The scrollback holds both runs, so the second run must have listed the missing items
            // too.
            Assert.Equal(2, Count(again, "Items NOT found in atleast one"));
        }

        [Fact]
        public void AServerWithNoSiteShowsTheError()
        {
            (string screen, string again) = Run("nosite.corp.example");

            Assert.Equal(1, Count(screen, "Error : Check your input settings and server status."));
            // Both runs fail in the same way, and neither lists distribution points.
            Assert.Equal(2, Count(again, "Error : Check your input settings and server status."));
            Assert.DoesNotContain("Assigned distribution points", again);
        }
    }
}
