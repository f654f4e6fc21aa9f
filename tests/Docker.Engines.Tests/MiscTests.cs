/*
 * Checks three library pieces that need no World: DockerState's JSON mapping and ToString, the
 * registry policy reader, and the no-op WSL 2 engine driven through the engine state machine. The
 * assembly attribute turns off xUnit parallelization for the whole test assembly, so tests that
 * share helper logs, PATH or registry keys run one at a time.
 */
using System;
using System.IO;
using Docker.ApiServices.StateMachines;
using Docker.Stubs.Hosts;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Docker.Engines.Tests
{
    public class MiscTests
    {
        [Fact]
        public void DockerStateReadsItsJsonNamesAndShowsTheActionUnlessRunning()
        {
            // Snake_case JSON keys must map onto the properties. The timestamp is compared after
            // ToUniversalTime, so the check holds whatever DateTimeKind the parsed value carries.
            var state = JsonConvert.DeserializeObject<DockerState>(
                "{\"engine\":\"starting\",\"current_action\":\"booting\",\"current_action_start\":\"2026-01-02T03:04:05Z\",\"error\":\"e\"}");

            Assert.Equal("e", state.Error);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), state.CurrentActionStart.ToUniversalTime());
            Assert.Equal("Engine state: starting. Current action: booting", state.ToString());
            // Once the engine is running, ToString leaves out the current action, but
            // serialization still writes it.
            state.Engine = DockerState.EngineStateRunning;
            Assert.Equal("Engine state: running", state.ToString());
            Assert.Contains("\"current_action\":\"booting\"", JsonConvert.SerializeObject(state));
        }

        /// <summary>
        /// Only a DWORD of 1 counts. 0, the string "1" and a missing value all read as disabled;
        /// for the missing case, null skips creating the key.
        /// </summary>
        [Theory]
        [InlineData(1, RegistryValueKind.DWord, true)]
        [InlineData(0, RegistryValueKind.DWord, false)]
        [InlineData("1", RegistryValueKind.String, false)]
        [InlineData(null, RegistryValueKind.DWord, false)]
        public void PolicyIsEnabledOnlyByTheDwordOne(object value, RegistryValueKind kind, bool enabled)
        {
            var group = "DockerEnginesTests\\FVE";
            var path = Path.Combine(@"SYSTEM\CurrentControlSet\Policies", group);
            // Deleting first resets whatever an earlier case left. False makes a missing key no
            // error, and writing under HKLM needs an elevated process.
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
            if (value != null)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(path))
                {
                    key.SetValue("FDVDenyWriteAccess", value, kind);
                }
            }

            // Only the group below SYSTEM\CurrentControlSet\Policies is passed in, so the helper
            // must build the rest of the path itself.
            Assert.Equal(enabled, new WindowsPolicyHelper().IsPolicyEnabled(group, "FDVDenyWriteAccess"));
        }

        [Fact]
        public async System.Threading.Tasks.Task NoopEngineRunsAndStopsAtOnce()
        {
            var engine = new NoopLinuxWSL2Engine();
            var machine = new EngineStateMachine(engine, new EngineStateChangeSink());

            // The no-op engine needs no VM, so the machine must reach Running after start and
            // Stopped after destroy.
            await machine.StartAsync();
            Assert.True(machine.CurrentState is RunningState);
            await machine.DestroyAsync(false);

            Assert.True(machine.CurrentState is StoppedState);
            Assert.Equal(EngineType.Other, engine.Type);
        }
    }
}
