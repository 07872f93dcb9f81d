using System;
using System.Threading;
using Xunit;

namespace Tests
{
    // TrimBridge's jobs T1 to T8 (shared/jobs.md), run with the simulator and board stand-ins: first
    // finding the board and the simulator.
    public class TrimBridgeTests
    {
        [Fact]
        public void T1_WithNoPortItSaysSoAndExitsOnEnter()
        {
            using var bridge = Run.TrimBridge();
            bridge.Wait("No COM ports found.").Wait("No CalmeNix trim board found. Press Enter to exit...");
            bridge.Type("");
            Assert.True(bridge.Exits());
        }

        [Fact]
        public void T1_FindsTheBoardAfterASilentPort()
        {
            // Port 0 is a cable whose other end nobody reads, so the probe there gets no answer
            // and must give up before it tries port 1.
            using var silent = Run.Silent(0);
            using var board = Run.Board(1, "trim");
            using var bridge = Run.TrimBridge();
            bridge.Wait("Probing ports: /dev/ttyACM0, /dev/ttyACM1")
                .Wait("/dev/ttyACM0 did not respond to HELLO CALMENIX.")
                .Wait("Matched CalmeNix board on /dev/ttyACM1");
        }

        [Fact]
        public void T2_ConnectsWhenTheSimulatorIsUpAndEndsWhenItQuits()
        {
            using var board = Run.Board(1, "trim");
            using var bridge = Run.TrimBridge();
            bridge.Wait("[SimConnect] Not ready: ");
            using var sim = Run.Sim();
            bridge.Wait("Connected. Load a flight and move TRIM.").Wait("[SimConnect] Sim stand-in");
            sim.Type("quit");
            // Exits waits up to 5 seconds for TrimBridge to end after the simulator's QUIT.
            Assert.True(bridge.Exits());
        }

        [Fact]
        public void T4_BannerLinesFromTheBoardArePrinted()
        {
            using var board = Run.Board(0, "elev");
            using var bridge = Run.TrimBridge();
            // The elevator board never answers HELLO, so the test expects its half-second banner
            // line alone to bring a match and to be printed.
            bridge.Wait("Matched CalmeNix board on /dev/ttyACM0").Wait("[Board] CALMENIX ELEV");
        }
    }

    // The jobs that run once TrimBridge has found the trim board on port 1 and connected to the simulator.
    public sealed class TrimBridgeConnectedTests : IDisposable
    {
        readonly Run sim = Run.Sim(), board = Run.Board(1, "trim"), bridge = Run.TrimBridge();

        /// <summary>
        /// xUnit never receives an instance whose constructor threw, so the three processes are
        /// ended here before rethrowing.
        /// </summary>
        public TrimBridgeConnectedTests()
        {
            try { bridge.Wait("Connected. Load a flight"); }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            bridge.Dispose();
            board.Dispose();
            sim.Dispose();
        }

        [Fact]
        public void T3_TheBoardGetsTheTrim()
        {
            board.Wait("RX HELLO CALMENIX\n[Board] RX AP=0\n[Board] RX EXT=0\n[Board] RX NORM=0\n");
            sim.Type("trim 0.3");
            board.Wait("RX NORM=500\n");
            sim.Type("trim 0.9");
            board.Wait("RX NORM=1000\n");
        }

        [Fact]
        public void T4_EncoderClicksMoveTheTrimUnlessTheAutopilotIsOn()
        {
            board.Type("up");
            // The simulator moves the trim by 0.001 per event, so a trim of 0.015 means one click
            // is expected to send 15 ELEV_TRIM_UP events.
            sim.Wait("ELEV_TRIM_UP trim=0.015");
            sim.Type("ap 1");
            bridge.Wait("[AP] ON");
            board.Type("down");
            // With the autopilot on, the down click must send nothing, and the pause gives any
            // stray event time to show up in the count.
            Thread.Sleep(1000);
            Assert.Equal(15, sim.Count("ELEV_TRIM_UP"));
            Assert.Equal(0, sim.Count("ELEV_TRIM_DN"));
        }

        [Fact]
        public void T5_TheBoardFollowsTheAutopilot()
        {
            sim.Type("ap 1");
            bridge.Wait("[AP] ON");
            board.Wait("RX AP=1");
            sim.Type("ap 0");
            bridge.Wait("[AP] OFF");
            board.Wait("RX AP=0");
        }

        [Fact]
        public void T6_ExtShowsTrimMovedByTheSimulatorOnly()
        {
            board.Type("up");
            sim.Wait("ELEV_TRIM_UP trim=0.015");
            Thread.Sleep(1000);
            Assert.Equal(0, board.Count("EXT=1"));
            sim.Type("trim 0.2");
            board.Wait("RX EXT=1").Wait("RX EXT=0");
        }

        [Fact]
        public void T7_KeepaliveRepeatsTheState()
        {
            // Counting from the current end of the board's output leaves lines from before this
            // test out of the count.
            int from = board.Text.Length;
            Thread.Sleep(1300);
            Assert.True(board.Count("RX AP=0", from) >= 2);
            Assert.True(board.Count("RX EXT=0", from) >= 2);
        }

        [Fact]
        public void T8_SensitivityIsTypedIntoTheConsole()
        {
            bridge.Type("5");
            bridge.Wait("Trim sensitivity set to 5");
            board.Type("up");
            // Sensitivity 5 gives 5 events of 0.001 per click, and 99 is expected to be held at
            // 50.
            sim.Wait("ELEV_TRIM_UP trim=0.005");
            Thread.Sleep(500);
            Assert.Equal(5, sim.Count("ELEV_TRIM_UP"));
            bridge.Type("99");
            bridge.Wait("Trim sensitivity set to 50");
            bridge.Type("abc");
            bridge.Wait("Type a number from 1 to 50.");
        }
    }
}
