/*
 * Tests of the alarm service, run through WCF clients from TestGateway against the deployed system
 * definition. Every client is created through Open, so Dispose can abort it after each test.
 * Pushes from the service collect in a Pushes recorder. Tests drain it in order with Next, which
 * skips lines of other kinds. Tests that change an alarm, a target connection or the deployment
 * put it back in a finally block, so the next test reads the system definition's values again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

#pragma warning disable 618 // the obsolete overloads without a target are jobs of the service too

namespace ServerAPI.Tests
{
    /// <summary>
    /// The alarm service: alarms of the system definition listed, read and changed, and trips of
    /// a watch channel pushed to subscribed clients.
    /// </summary>
    public class AlarmServiceTests : IDisposable
    {
        /// <summary>
        /// Passed to the overloads that take a target. The listing test checks that the overloads
        /// without a target give the same answer.
        /// </summary>
        private const string Target = "Controller";
        /// <summary>
        /// Watch channel of Overheat. The trip test writes it past the alarm's limits.
        /// </summary>
        private const string OilTemperature = "Targets/Controller/Alarm Channels/Oil Temperature";

        /// <summary>Records the alarm pushes as "kind alarm details" lines.</summary>
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private class Pushes : IAlarmServiceStatusCallback
        {
            /// <summary>
            /// Pushes arrive on service threads, because the callback has no synchronization
            /// context and allows many calls at once. A blocking collection keeps them until the
            /// test takes them.
            /// </summary>
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
            public void MaintainServiceConnection() { }
            public void OnServiceClosing() { }
            /// <summary>
            /// Gives lines such as "trigger Overheat 150 5 Targets/Controller/Alarms/Overheat
            /// Temperature above its limit", which the trip test compares whole.
            /// </summary>
            public void OnAlarmTrigger2(string target, string alarm, double value, double time, string message, uint priority, string path) { _lines.Add($"trigger {alarm} {value} {priority} {path} {message}"); }
            public void OnAlarmReset(string target, AlarmInfoType info) { _lines.Add($"reset {info.Name} {info.State}"); }
            /// <summary>
            /// Flag, state and acknowledgement are written in that order, for example "change
            /// Overheat Set 2 False".
            /// </summary>
            public void NotifyAlarmChange(string target, AlarmInfoType info, AlarmFlag flag) { _lines.Add($"change {info.Name} {flag} {info.State} {info.AcknowledgeFlag.State}"); }

            /// <summary>The next push starting so, or null after 10 s.</summary>
            public string Next(string start)
            {
                // Each TryTake waits up to 10 s on its own. Lines that keep arriving without the
                // prefix are taken and dropped, so the total wait can run past 10 s.
                string line;
                while (_lines.TryTake(out line, TimeSpan.FromSeconds(10)))
                {
                    // Lines of other kinds are discarded here. A later Next can therefore no
                    // longer see a line skipped by an earlier one.
                    if (line.StartsWith(start))
                    {
                        return line;
                    }
                }
                // Returning null makes the caller's Assert.Equal fail and show the line it
                // expected.
                return null;
            }
        }

        /// <summary>The clients a test opened, aborted after it: Mono lets a service hold ten sessions, and its Close hangs.</summary>
        private readonly List<ICommunicationObject> _clients = new List<ICommunicationObject>();

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards. Every client that
        /// Open registered is therefore aborted, whether the test passed or threw.
        /// </summary>
        public void Dispose() => _clients.ForEach(c => c.Abort());

        /// <summary>
        /// Records the proxy and hands it back unchanged. The cast relies on the generated client
        /// also being an ICommunicationObject.
        /// </summary>
        private T Open<T>(T client)
        {
            _clients.Add((ICommunicationObject)client);
            return client;
        }

        /// <summary>
        /// Without a recorder given, a throwaway Pushes is used, so the duplex client always has a
        /// callback object.
        /// </summary>
        private IAlarmServices2 Alarms(Pushes pushes = null) => Open(TestGateway.Client<IAlarmServices2>("AlarmServer", pushes ?? new Pushes()));

        private IDataServices2 Data() => Open(TestGateway.Client<IDataServices2>("DataServer", new QuietCallback()));

        /// <summary>
        /// Each call opens a new data client, and that client also lands in _clients to be aborted.
        /// </summary>
        private void Write(string channel, double value)
        {
            Error error = Data().SetMultipleChannelValues(new[] { channel }, new[] { value });
            Assert.False(error.IsError, error.ToString());
        }

        /// <summary>
        /// Reads one alarm with a 1000 timeout and returns the single result. The name may be bare
        /// or carry a leading slash, as the listing test shows with "/Overheat".
        /// </summary>
        private static AlarmInfoType Read(IAlarmServices2 alarms, string alarm)
        {
            Error error = alarms.GetMultipleAlarmsData(Target, new[] { alarm }, 1000, out AlarmInfoType[] infos);
            Assert.False(error.IsError, error.ToString());
            return infos[0];
        }

        [Fact]
        public void TheAlarmsOfTheSystemDefinitionAreListedAndReadAsTheEngineHoldsThem()
        {
            var alarms = Alarms();

            Assert.False(alarms.GetAlarmList(Target, out string[] names).IsError);
            Assert.False(alarms.GetAlarmList(out string[] defaultNames).IsError);
            // The overload without a target is used here, with the names the target listing
            // returned.
            Error error = alarms.GetMultipleAlarmsData(names, 1000, out AlarmInfoType[] infos);

            Assert.Equal(new[] { "Overheat", "Low Oil Pressure" }, names);
            Assert.Equal(names, defaultNames);
            Assert.False(error.IsError, error.ToString());
            AlarmInfoType overheat = infos[0], pressure = infos[1];
            // In these tests State reads 0 for a disabled alarm, 1 for an enabled clear one and 2
            // for a tripped one. Overheat starts at 1.
            Assert.Equal(("Targets/Controller/Alarms/Overheat", 1u, OilTemperature, "Shut Down", 5u, (byte)1), (overheat.FullName, overheat.GroupNumber, overheat.WatchChannel, overheat.ProcedureName, overheat.Priority, overheat.State));
            Assert.Equal((true, 100.0, true, -40.0), (overheat.HighLimitIsConstant, overheat.HighLimit, overheat.LowLimitIsConstant, overheat.LowLimit));
            // Low Oil Pressure takes its low limit from a channel rather than a constant, waits
            // 0.2 s before tripping and has no procedure.
            Assert.Equal((false, "Targets/Controller/Alarm Channels/Oil Pressure Minimum", 0.2, ""), (pressure.LowLimitIsConstant, pressure.LowLimitChannelName, pressure.DelayDuration, pressure.ProcedureName));
            Assert.Equal(overheat.FullName, Read(alarms, "/Overheat").FullName);
        }

        [Fact]
        public void AnAlarmWithoutItsIndexIsChangedItselfAndNoOtherAlarm()
        {
            var engine = TestGateway.Instance.Engine;
            string file = engine.FilePath;
            string variant = Path.Combine(Path.GetTempPath(), "alarm-tests-no-index.xml");
            // Writes a copy of the definition with the _AlarmIdx property of value 1 removed, so
            // one alarm has no index. Disabling Low Oil Pressure must then still leave Overheat at
            // State 1.
            File.WriteAllText(variant, File.ReadAllText(file).Replace("<Property Name=\"_AlarmIdx\" Type=\"U32\" Value=\"1\"/>", string.Empty));
            // The running definition is undeployed before the copy goes out. Deploy returns null
            // on success.
            engine.Undeploy();
            Assert.Null(engine.Deploy(variant));
            try
            {
                var alarms = Alarms();
                Assert.False(alarms.SetEnabledState(Target, "Low Oil Pressure", false).IsError);

                Assert.Equal(((byte)0, (byte)1), (Read(alarms, "Low Oil Pressure").State, Read(alarms, "Overheat").State));
            }
            finally
            {
                // Redeploys the original file, so later tests see the normal alarms even if an
                // assertion failed.
                engine.Undeploy();
                engine.Deploy(file);
            }
        }

        [Fact]
        public void ChangesOfAClientReachTheEngineAndReadBack()
        {
            var alarms = Alarms();
            // Kept aside so it can be written back twice: once inside the test and again in
            // finally.
            AlarmInfoType original = Read(alarms, "Low Oil Pressure");
            try
            {
                // A second read gives an object to edit while original keeps the values as read.
                var changed = Read(alarms, "Low Oil Pressure");
                // Given as the alias name; the read-back at 140 shows the engine stores it as
                // "Aliases/EngineSpeed".
                changed.WatchChannel = "EngineSpeed";
                changed.HighLimitIsConstant = false;
                changed.HighLimitChannelName = OilTemperature;
                changed.LowLimitIsConstant = true;
                changed.LowLimit = -5;
                (changed.DelayDuration, changed.Priority, changed.ProcedureName) = (0, 25, "Shut Down");
                Assert.False(alarms.SetAlarmData(Target, "Low Oil Pressure", changed).IsError);
                // Overloads with and without a target are mixed, so both paths reach the engine.
                Assert.False(alarms.SetAlarmMode("Low Oil Pressure", 1).IsError);
                Assert.False(alarms.SetEnabledState(Target, "Low Oil Pressure", false).IsError);
                Assert.False(alarms.SetAlarmsAcknowledgementStatus(Target, new[] { "Low Oil Pressure" }, AcknowledgementStatus.Acknowledged).IsError);

                AlarmInfoType read = Read(alarms, "Low Oil Pressure");
                Assert.Equal(("Aliases/EngineSpeed", OilTemperature, -5.0, 0.0, 25u, "Shut Down"), (read.WatchChannel, read.HighLimitChannelName, read.LowLimit, read.DelayDuration, read.Priority, read.ProcedureName));
                // Mode 1 as set, State 0 because the alarm was disabled, and the acknowledgement
                // set by the call at 137.
                Assert.Equal(((byte)1, (byte)0, true), (read.Mode, read.State, read.AcknowledgeFlag.State));

                // Restored through the overload without a target. DelayDuration reading 0.2 again
                // at 147 proves the original data took hold.
                Assert.False(alarms.SetAlarmData("Low Oil Pressure", original).IsError);
                Assert.False(alarms.SetAlarmMode(Target, "Low Oil Pressure", 0).IsError);
                Assert.False(alarms.SetEnabledState("Low Oil Pressure", true).IsError);
                read = Read(alarms, "Low Oil Pressure");
                Assert.Equal(((byte)1, (byte)0, 0.2), (read.State, read.Mode, read.DelayDuration));
            }
            finally
            {
                // Undoes everything, including the acknowledgement that the try block leaves set.
                // Errors are ignored here so they cannot hide the assertion that failed.
                alarms.SetAlarmData(Target, "Low Oil Pressure", original);
                alarms.SetEnabledState(Target, "Low Oil Pressure", true);
                alarms.SetAlarmMode(Target, "Low Oil Pressure", 0);
                alarms.SetAlarmsAcknowledgementStatus(Target, new[] { "Low Oil Pressure" }, AcknowledgementStatus.Unacknowledged);
            }
        }

        [Fact]
        public void WritingAWatchChannelPastALimitTripsTheAlarmAndSubscribersAreTold()
        {
            var pushes = new Pushes();
            var alarms = Alarms(pushes);
            // Subscribes to the closing event as well. It is undone in finally together with the
            // alarm registration.
            alarms.SubscribeServiceClosingEvt();
            Assert.False(alarms.RegisterForAlarmChange(Target, "Overheat").IsError);
            try
            {
                // 150 is above Overheat's constant high limit of 100, so the alarm trips.
                Write(OilTemperature, 150);

                Assert.Equal("trigger Overheat 150 5 Targets/Controller/Alarms/Overheat Temperature above its limit", pushes.Next("trigger"));
                // The change push follows the trigger with flag Set, State 2 and no
                // acknowledgement yet.
                Assert.Equal("change Overheat Set 2 False", pushes.Next("change"));
                Assert.False(alarms.GetAlarmsStatus(Target, out bool high, out bool medium, out bool low, out string highName, out string _, out string _).IsError);
                Assert.False(alarms.GetAlarmsStatus(out bool defaultHigh, out bool _, out bool _, out string defaultHighName, out string _, out string _).IsError);
                // Overheat, at priority 5, is reported in the high group and named as its alarm.
                // The medium and low groups stay empty.
                Assert.Equal((true, false, false, "Overheat"), (high, medium, low, highName));
                Assert.Equal((true, "Overheat"), (defaultHigh, defaultHighName));

                Assert.False(alarms.SetAlarmsAcknowledgementStatus(Target, new[] { "Overheat" }, AcknowledgementStatus.Acknowledged).IsError);
                // Acknowledging pushes a change that keeps State 2 and shows the acknowledgement.
                Assert.Equal("change Overheat Acknowledge 2 True", pushes.Next("change"));

                // 20 lies inside -40..100, so the alarm clears. A reset push with State 1 comes
                // first, then a Cleared change that is still acknowledged.
                Write(OilTemperature, 20);
                Assert.Equal("reset Overheat 1", pushes.Next("reset"));
                Assert.Equal("change Overheat Cleared 1 True", pushes.Next("change"));
            }
            finally
            {
                // Writes 20 again, so Overheat is left clear for other tests even if the test
                // stopped after the trip.
                Write(OilTemperature, 20);
                Assert.False(alarms.UnregisterForAlarmChange(Target, "Overheat").IsError);
                alarms.UnsubscribeServiceClosingEvt();
            }
        }

        [Fact]
        public void AReconnectedTargetPushesItsSubscribedAlarms()
        {
            var pushes = new Pushes();
            var alarms = Alarms(pushes);
            var data = Data();
            Assert.False(alarms.RegisterForAlarmChange(Target, "Low Oil Pressure").IsError);
            try
            {
                // Disconnecting and then reconnecting the target makes it push the state of its
                // subscribed alarms. Low Oil Pressure arrives with flag All, State 1 and no
                // acknowledgement.
                Assert.False(data.DisconnectTarget(Target, false).IsError);
                Assert.False(data.ReconnectToSystem(Target, false, 1000, string.Empty).IsError);

                Assert.Equal("change Low Oil Pressure All 1 False", pushes.Next("change"));
            }
            finally
            {
                // Reconnects again in case the test stopped between the disconnect and the
                // reconnect.
                data.ReconnectToSystem(Target, false, 1000, string.Empty);
                alarms.UnregisterForAlarmChange(Target, "Low Oil Pressure");
            }
        }

        [Fact]
        public void UnknownAlarmsTargetsChannelsAndSubscriptionsGiveTheirErrors()
        {
            var alarms = Alarms();
            var info = Read(alarms, "Overheat");
            // A watch channel the target does not have, used at 224.
            info.WatchChannel = "Targets/Controller/Nowhere";

            // An unknown alarm name is reported as TargetNotFound by the reading, enabling and
            // registering calls.
            Assert.Equal(ErrorCode.TargetNotFound, (ErrorCode)alarms.GetMultipleAlarmsData(Target, new[] { "Nowhere" }, 1000, out _).Code);
            Assert.Equal(ErrorCode.TargetNotFound, (ErrorCode)alarms.SetEnabledState(Target, "Nowhere", true).Code);
            Assert.Equal(ErrorCode.TargetNotFound, (ErrorCode)alarms.RegisterForAlarmChange(Target, "Nowhere").Code);
            Assert.Equal(ErrorCode.TargetNotFound, (ErrorCode)alarms.GetAlarmList("Nowhere", out _).Code);
            // An unknown target given to SetAlarmMode returns a different code from the unknown
            // target given to GetAlarmList at 222.
            Assert.Equal(ErrorCode.DistributedComponentCannotFindTarget, (ErrorCode)alarms.SetAlarmMode("Nowhere", "Overheat", 0).Code);
            Assert.Equal(ErrorCode.SpecifiedChannelNotFound, (ErrorCode)alarms.SetAlarmData(Target, "Overheat", info).Code);
            // Unregistering an alarm this client never registered returns BadCallback.
            Assert.Equal(ErrorCode.BadCallback, (ErrorCode)alarms.UnregisterForAlarmChange(Target, "Overheat").Code);
            // The refused SetAlarmData left the watch channel as it was.
            Assert.Equal(OilTemperature, Read(alarms, "Overheat").WatchChannel);
        }
    }
}
