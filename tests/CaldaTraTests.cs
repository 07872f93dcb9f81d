using System.Threading;
using Xunit;

namespace Tests
{
    // CaldaTra's jobs C1 to C8 (shared/jobs.md), run with the simulator and the unit stand-ins.
    public class CaldaTraTests
    {
        const string Connected = "[SimConnect] Connected to: Sim stand-in";

        [Fact]
        public void C1_ConnectsShowsTheTrimAndReconnectsAfterTheSimulatorQuits()
        {
            using var caldaTra = Run.CaldaTra();
            caldaTra.Wait("[SimConnect] Not ready: ");
            using (var sim = Run.Sim())
            {
                caldaTra.Wait(Connected).Wait("[Status] MSFS:  Connected");
                sim.Type("trim 0.065");
                caldaTra.Wait("DN [- - - - - - - - X - -] UP  +0.065 rad");
                sim.Type("quit");
                caldaTra.Wait("[SimConnect] MSFS closed.").Wait("[Status] MSFS:  Waiting...");
            }
            // This second simulator is ended by Dispose as soon as CaldaTra connects, and nobody
            // types quit, so no QUIT line reaches CaldaTra. The test therefore expects a lost
            // connection and a new attempt, not the closed message that follows a quit.
            using (var again = Run.Sim())
                caldaTra.Wait(Connected);
            caldaTra.Wait("[SimConnect] Lost: ").Wait("[SimConnect] Connecting...");
        }

        [Fact]
        public void C2_UnitsAreFoundOnlyWhileTheSimulatorIsConnected()
        {
            using var flaps = Run.Board(0, "flaps");
            using var elev = Run.Board(1, "elev");
            using var caldaTra = Run.CaldaTra();
            // Two connection attempts fail before the simulator starts, and by then the flaps
            // board must not have been probed with PING.
            caldaTra.Wait("Not ready: ").Wait("Not ready: ");
            Assert.Equal(0, flaps.Count("PING"));
            using (var sim = Run.Sim())
            {
                caldaTra.Wait(Connected);
                caldaTra.Wait("[Elev] Connected on /dev/ttyACM1");
                Assert.Contains("[Flaps] Connected on /dev/ttyACM0", caldaTra.Wait("[Flaps] Connected on").Text);
                sim.Type("quit");
                caldaTra.Wait("[Status] MSFS:  Waiting...\n[Status] Hardware: None connected");
            }
            using var again = Run.Sim();
            caldaTra.Wait(Connected).Wait("[Elev] Connected on /dev/ttyACM1");
            caldaTra.Wait("[Flaps] Connected on /dev/ttyACM0");
        }

        [Fact]
        public void C3_TheFlapsUnitIsNotTakenForTheElevatorUnit()
        {
            // The elevator board is on the lower port, and the flaps board answers PING with PONG
            // FLAPS, which begins with the elevator's PONG. Each board is still expected on its
            // own port.
            using var elev = Run.Board(0, "elev");
            using var flaps = Run.Board(1, "flaps");
            using var sim = Run.Sim();
            using var caldaTra = Run.CaldaTra();
            caldaTra.Wait("[Flaps] Connected on /dev/ttyACM1");
            Assert.Contains("[Elev] Connected on /dev/ttyACM0", caldaTra.Text);
        }

        [Fact]
        public void C4_TheElevatorUnitGetsTheTrim()
        {
            using var elev = Run.Board(0, "elev");
            using var sim = Run.Sim();
            // A locale with a decimal comma changes nothing on the line.
            using var caldaTra = Run.CaldaTra("de_DE.UTF-8");
            caldaTra.Wait("[Elev] Connected on /dev/ttyACM0");
            sim.Type("trim 0.065");
            elev.Wait("RX ELEVTRIM=+0.500\n");
            sim.Type("trim -0.5");
            elev.Wait("RX ELEVTRIM=-1.000\n");
        }

        [Fact]
        public void C5_TheFlapsUnitGetsTheFlaps()
        {
            using var flaps = Run.Board(0, "flaps");
            using var sim = Run.Sim();
            // A locale with a decimal comma changes nothing on the line.
            using var caldaTra = Run.CaldaTra("de_DE.UTF-8");
            caldaTra.Wait("[Flaps] Connected on /dev/ttyACM0");
            sim.Type("flaps 25");
            flaps.Wait("RX FLAPS=25.0\n");
        }

        [Fact]
        public void C6_TheFlapsLeverSetsTheFlapsOnChange()
        {
            using var flaps = Run.Board(0, "flaps");
            using var caldaTra = Run.CaldaTra();
            using (var sim = Run.Sim())
            {
                caldaTra.Wait("[Flaps] Connected on /dev/ttyACM0");
                flaps.Type("2");
                // Lever index 2 is expected to become FLAPS_SET 16382. The simulator stores that
                // as 16382 / 16383 = 0.99994, which comes back to the board as 100.0.
                sim.Wait("FLAPS_SET 16382 ");
                flaps.Wait("RX FLAPS=100.0\n");
                // Typing the same index again must send no second event, because the simulator
                // prints one FLAPS_SET line for each event it applies.
                flaps.Type("2");
                Thread.Sleep(1000);
                Assert.Equal(1, sim.Count("FLAPS_SET"));
                // The test expects index 3 to produce a simulator exception, which CaldaTra
                // prints.
                flaps.Type("3");
                caldaTra.Wait("[SimConnect] Exception: ");
                flaps.Type("2");
                sim.Wait("FLAPS_SET 16382 ");
                sim.Type("quit");
            }
            // A restarted simulator gets the lever position again.
            using var again = Run.Sim();
            caldaTra.Wait("[Flaps] Connected on /dev/ttyACM0");
            flaps.Type("2");
            again.Wait("FLAPS_SET 16382 ");
        }

        [Fact]
        public void C7_TheConsoleShowsTheUnits()
        {
            using var elev = Run.Board(0, "elev");
            using var flaps = Run.Board(1, "flaps");
            using var sim = Run.Sim();
            using var caldaTra = Run.CaldaTra();
            caldaTra.Wait("[Status] ELEV:  /dev/ttyACM0\n[Status] FLAPS: /dev/ttyACM1\n");
            sim.Type("flaps 25");
            // IDX:-1 is expected while no lever position has been typed, and the 25% comes from
            // the simulator's flaps 25.
            caldaTra.Wait("ELEV:OK  FLAPS:25.0% IDX:-1");
        }

        [Fact]
        public void C8_LostUnitsAreReleasedAndFoundAgain()
        {
            using var sim = Run.Sim();
            using var caldaTra = Run.CaldaTra();
            using (var elev = Run.Board(0, "elev"))
            {
                caldaTra.Wait("[Elev] Connected on /dev/ttyACM0");
                elev.Type("quit");
                // Once the board is ended, CaldaTra's writes fail, and the test expects three
                // failures before it drops the port.
                caldaTra.Wait("[Elev] Write failed (3)").Wait("[Elev] Too many write failures, reconnecting...");
            }
            using var elevAgain = Run.Board(0, "elev");
            caldaTra.Wait("[Elev] Connected on /dev/ttyACM0");
            using (var flaps = Run.Board(1, "flaps"))
            {
                caldaTra.Wait("[Flaps] Connected on /dev/ttyACM1");
                flaps.Type("quit");
                caldaTra.Wait("[Flaps] Port lost, reconnecting...");
            }
            using var flapsAgain = Run.Board(1, "flaps");
            caldaTra.Wait("[Flaps] Connected on /dev/ttyACM1");
        }
    }
}
