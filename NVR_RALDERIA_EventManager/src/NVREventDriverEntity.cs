/*
 * Connects the control system to one network video recorder and turns its alarms into UI
 * properties and entity events. Configuration passes format, ping, TCP port and login checks, then
 * the host is registered and subscribed through NVRAlarmService. Alarms become NVRAlertEvent
 * records in a capped history, published through fixed card and paged list slots and raised as
 * events, overall and per channel position. Channel queries fill numbered slots, and the selected
 * position is the target of PTZ, zoom and menu pulses. A background thread checks reachability
 * every 30 s, so apply, clear and Dispose stop it before touching the connection fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using NVR_RALDERIA_EventManager.NVRModels;
using NVR_RALDERIA_EventManager.NVRServices;

namespace NVR_RALDERIA_EventManager
{
    /// <summary>
    /// Driver entity for one recorder. It validates and applies connection settings, keeps a
    /// history of at most 1000 alerts with acknowledgement, exposes fixed UI slots for channels and
    /// alerts, sends PTZ and menu commands to the selected channel, and runs a reachability
    /// monitor.
    /// </summary>
    public class NVREventDriverEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Set once in the constructor with ApplyConfigurationItems as its delegate, so every apply
        /// and clear of the connection settings passes through that method.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }
        /// <summary>
        /// Written by ApplyConfigurationWithValidation and blanked by ClearConfiguration. Every
        /// service call uses it as the device key, and an empty value makes the command and query
        /// methods return without sending anything.
        /// </summary>
        private string _host;
        /// <summary>
        /// Clamped into 1..65535 when settings are applied and reset to 80 on clear. In this class
        /// it feeds the TCP port test and is passed along to ValidateCredentials.
        /// </summary>
        private ushort _port;
        /// <summary>
        /// Must be non-blank to pass validation. It is passed as the last argument to AddDevice and
        /// to the login check.
        /// </summary>
        private string _username;
        /// <summary>
        /// Required both by validation and by InitializeNVRConnection. The validation log prints
        /// only its length, never its text.
        /// </summary>
        private string _password;
        /// <summary>
        /// Null until the first InitializeNVRConnection gets past its host and password check. It
        /// is then reused by every later apply and reconnect, and is set back to null only in
        /// Dispose.
        /// </summary>
        private NVRAlarmService _nvrAlarmService;
        /// <summary>
        /// At most one monitor thread is tracked. The field is replaced on start and cleared on
        /// stop, and a running loop compares itself with it to find out whether it is still the
        /// current monitor.
        /// </summary>
        private Thread _pingMonitorThread;
        /// <summary>
        /// Volatile so the monitor loop sees a stop request without taking a lock.
        /// StopPingMonitorThread sets it, and only StartPingMonitorThread clears it again.
        /// </summary>
        private volatile bool _stopPingMonitor;
        /// <summary>
        /// Serializes starting and stopping the monitor, so the liveness check and the creation of
        /// a new thread cannot interleave between two callers.
        /// </summary>
        private readonly object _pingMonitorLock = new object();
        /// <summary>
        /// Held only for the brief check and flip of _isApplyingConfig, not for the whole apply, so
        /// a second apply returns at once instead of waiting for the first to finish.
        /// </summary>
        private readonly object _applyConfigLock = new object();
        /// <summary>
        /// True while an apply is between its guard and its finally block; the catch in
        /// ApplyConfigurationItems also resets it.
        /// </summary>
        private volatile bool _isApplyingConfig = false;
        /// <summary>
        /// Built with ProcessAlert and two callbacks reading the current channel list and
        /// AlertsEnabled. It is started after each successful subscription and stopped in Dispose.
        /// </summary>
        private DEV_AlertSimulator _devAlertSimulator;
        /// <summary>
        /// A position in _channelList, not the recorder's channel id. It is 0 by default and again
        /// after Clear.
        /// </summary>
        private int _selectedChannelIndex = 0;
        /// <summary>
        /// Holds channels in the order QueryChannels returned them. List positions, not recorder
        /// ids, drive the channel slots, the selection, PTZ targets and the per-channel event ids.
        /// </summary>
        private List<NVRChannelInfo> _channelList = new List<NVRChannelInfo>();
        /// <summary>
        /// Taken when the list is replaced or cleared and by the readers that copy or search it.
        /// Several slot getters read the field directly.
        /// </summary>
        private readonly object _channelListLock = new object();
        /// <summary>
        /// Kept in arrival order. ProcessAlert appends and trims to the cap, the monitor prunes
        /// entries older than five days, and the acknowledge commands flip flags on the stored
        /// objects.
        /// </summary>
        private List<NVRAlertEvent> _alertHistory = new List<NVRAlertEvent>();
        /// <summary>
        /// Guards _alertHistory for appends, removals, filtering, counting and acknowledgement.
        /// </summary>
        private readonly object _alertsLock = new object();
        /// <summary>
        /// Matches the twenty ChannelList slots and caps the copy made by GetChannelsForPage.
        /// </summary>
        private const int CHANNELS_PAGE_SIZE = 20;
        /// <summary>
        /// Rows per page of the dated alert list, matching the twenty AlertList slots and the
        /// divisor of every page count.
        /// </summary>
        private const int ALERTS_PAGE_SIZE = 20;
        /// <summary>
        /// Cap on stored alerts, enforced one removal per add in ProcessAlert.
        /// </summary>
        private const int MAX_HISTORY_COUNT = 1000;
        /// <summary>
        /// One-based page of the dated alert list. Date commands reset it to 1, and the page
        /// commands move it only within 1 to the page count computed when they run.
        /// </summary>
        private int _alertsListCurrentPage = 1;
        /// <summary>
        /// Moved by the date commands, which also reset the page to 1. Next-day moves stop at
        /// today. The alert list shows only the alerts of this date.
        /// </summary>
        private DateTime _selectedAlertsDate = DateTime.Today;
        /// <summary>
        /// Starts true. Only the ping monitor changes it.
        /// </summary>
        public volatile bool Online = true;
        /// <summary>
        /// Reflects whether the alarm subscription is believed active. InitializeNVRConnection,
        /// SetAlertsEnabled and the monitor write it, and the monitor reads it on recovery to
        /// decide whether to reconnect.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertsEnabled { get; private set; } = true;
        /// <summary>
        /// Keyed by list position, rebuilt whenever channels are queried.
        /// </summary>
        private Dictionary<int, ManuallyRaisedEventInstance> _channelAlertEvents = new Dictionary<int, ManuallyRaisedEventInstance>();

        /// <summary>
        /// Only wiring happens here. No connection is attempted until configuration is applied, and
        /// the simulator is created but not started.
        /// </summary>
        public NVREventDriverEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            // Apply and Clear requests from the configuration controller are routed to
            // ApplyConfigurationItems.
            var configurationArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                configurationArgs,
                ApplyConfigurationItems);
            // The lambdas read the fields when they are called, not now, so the simulator always
            // sees the current channel list and flag.
            _devAlertSimulator = new DEV_AlertSimulator(ProcessAlert, () => _channelList, () => AlertsEnabled);

            // Runs after the configuration controller exists, so the UI definition and extension
            // commands are added to a fully built entity.
            SetupExtensionSupport(args, resources);
        }

        private void SetupExtensionSupport(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            // A null result means no UI definition was loaded from the driver's data directory;
            // the branch below handles that case.
            var uiDefinitionProperty = UiDefinitionProperty.LoadFromDirectoryIfExists(
                args.DriverDataDirectoryPath,
                resources.InitLogger,
                Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel.DEBUG);

            // Without a UI definition only a warning is logged. The command executors below are
            // still registered.
            if (uiDefinitionProperty != null)
            {
                // The same object is passed as the property and its value, under the
                // extension:uiDefinition key.
                AddProperty(uiDefinitionProperty, "extension:uiDefinition", uiDefinitionProperty);
            }
            else
            {
                CrestronConsole.PrintLine("WARNING: SetupExtensionSupport: UI Definition is NULL!");
                ErrorLog.Error("WARNING: SetupExtensionSupport: UI Definition is NULL!");
            }

            // Extension doCommand requests are resolved through the GetCommand lookup and logged
            // with the driver logger.
            var doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, resources.Logger);
            AddCommand(this, "extension:doCommand", doCommandExecutor);

            // setPropertyValue requests use the same GetCommand lookup as doCommand.
            var setValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger);
            AddCommand(this, "extension:setPropertyValue", setValueExecutor);
        }

        /// <summary>
        /// A missing key or a null value gives defaultValue.
        /// </summary>
        private T ExtractValue<T>(IDictionary<string, DriverEntityValue?> values, string key, T defaultValue)
        {
            // ContainsKey comes first because indexing a missing key throws. HasValue then
            // separates a present but null entry. If GetValue<T> throws, the exception reaches
            // ApplyConfigurationWithValidation, which reports it as a general error.
            if (values.ContainsKey(key) && values[key].HasValue)
            {
                return values[key].Value.GetValue<T>();
            }
            return defaultValue;
        }

        /// <summary>
        /// Entry point for the configuration controller. Apply runs teardown, validation and
        /// connection in that order, Clear hands off to ClearConfiguration, and any other action
        /// does nothing. A null return means there are no errors to show.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                switch (action)
                {
                    case DataDrivenConfigurationController.ApplyConfigurationAction.Apply:
                        // Reentrancy guard.
                        lock (_applyConfigLock)
                        {
                            // A duplicate returns null, so the caller sees success even though
                            // this second set of values was never applied.
                            if (_isApplyingConfig)
                            {
                                CrestronConsole.PrintLine("ApplyConfigurationItems: already applying, skipping duplicate call");
                                return null;
                            }
                            _isApplyingConfig = true;
                        }

                        try
                        {
                            // The monitor is stopped first so it cannot reconnect the old host
                            // while the settings change.
                            StopPingMonitorThread();

                            // The old host is unsubscribed and removed before validation
                            // overwrites _host, because after that its name is gone. Failures here
                            // are ignored so that an unreachable recorder does not block
                            // reconfiguration.
                            if (_nvrAlarmService != null && !string.IsNullOrEmpty(_host))
                            {
                                try
                                {
                                    _nvrAlarmService.UnsubscribeDevice(_host);
                                    _nvrAlarmService.RemoveDevice(_host);
                                }
                                catch { }
                            }

                            // Validation writes the new host, port and credentials into the fields
                            // before it checks them.
                            var validationErrors = ApplyConfigurationWithValidation(values);
                            if (validationErrors != null)
                            {
                                // On a validation error the monitor stays stopped and no device is
                                // registered, while the old device is already gone, so the driver
                                // stays idle until a valid apply.
                                return validationErrors;
                            }

                            // The monitor starts only when the subscription succeeded. A failed
                            // subscription after valid settings leaves no monitor running.
                            bool initSuccess = InitializeNVRConnection();

                            if (initSuccess)
                            {
                                // The monitor captures _host when it starts, so it watches the
                                // host that was just validated.
                                StartPingMonitorThread();
                            }

                            // A connection failure still returns null. Only validation problems
                            // reach the configuration UI as errors.
                            return null;
                        }
                        finally
                        {
                            // Clears the flag on every exit path, including the early return of
                            // validation errors.
                            lock (_applyConfigLock)
                            {
                                _isApplyingConfig = false;
                            }
                        }

                    // Clear returns whatever ClearConfiguration gives, which is always null.
                    case DataDrivenConfigurationController.ApplyConfigurationAction.Clear:
                        return ClearConfiguration(values);

                    // Any other action is accepted and ignored with no errors.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, the flag is reset, and the method returns null, the same
                // value as a successful apply.
                lock (_applyConfigLock)
                {
                    _isApplyingConfig = false;
                }
                CrestronConsole.PrintLine("ApplyConfigurationItems failed: " + ex.Message);
                ErrorLog.Error("ApplyConfigurationItems failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Offline takes precedence. When offline the value is #offline; otherwise any
        /// unacknowledged alert gives #warning; else #ok. DynamicIcon below follows the same order.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceStatus
        {
            get
            {
                if (!Online) return "#offline";

                // UnacknowledgedCount takes the alerts lock and scans the whole history, across
                // all dates, on every read of this property.
                if (UnacknowledgedCount > 0) return "#warning";

                return "#ok";
            }
        }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DynamicIcon
        {
            get
            {
                if (!Online) return "#icCloudOffline";

                if (UnacknowledgedCount > 0) return "#icAlert";

                return "#icDvr";
            }
        }

        /// <summary>
        /// Counts every stored alert, whatever the selected date or acknowledgement, so it can
        /// differ from the totals shown by the dated list.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public int TotalAlertCount { get { return _alertHistory.Count; } }

        /// <summary>
        /// Covers the whole history, not just the selected date. DeviceStatus, DynamicIcon and
        /// AlertSummary all read it, so each of them costs one scan.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public int UnacknowledgedCount { get { lock (_alertsLock) return _alertHistory.Count(a => !a.IsAcknowledged); } }

        /// <summary>
        /// Turns the text argument of setAlertsEnabled into a flag.
        /// </summary>
        private static bool ParseBool(string value)
        {
            // Null or empty gives false. "1", "0", "true" and "false" in any case, after trimming,
            // are accepted. Any other text goes to bool.Parse, which throws FormatException out of
            // the caller.
            if (string.IsNullOrEmpty(value)) return false;
            string v = value.Trim();
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return bool.Parse(v);
        }

        /// <summary>
        /// The matching id onAlertReceived is raised in RaiseAlertEvents through RaiseEntityEvent,
        /// carrying the alert type text as its value.
        /// </summary>
        [EntityEvent(Id = "onAlertReceived", FriendlyName = "Alert Received")]
        [EntityEventMetadata(Programmable = true)]
        public event EventHandler OnAlertReceivedEvent;

        /// <summary>
        /// Rebuilds one event per channel position, 0 to channelCount - 1. It runs after every
        /// channel query, with 0 when the recorder reports none, so the event set always follows
        /// the current list length.
        /// </summary>
        private void RegisterChannelAlertEvents(int channelCount)
        {
            // Earlier per-channel events are removed before new ones are added. A refresh with
            // fewer channels then leaves no stale ids, and re-adding the same id does not collide.
            foreach (var kvp in _channelAlertEvents)
            {
                var eventId = "onAlertChannel" + kvp.Key;
                RemoveEvent(eventId);
            }
            _channelAlertEvents.Clear();

            for (int i = 0; i < channelCount; i++)
            {
                // Event ids are zero-based ("onAlertChannel0") while labels are one-based
                // ("Channel 1 Alert").
                var eventId = "onAlertChannel" + i;
                var label = "Channel " + (i + 1) + " Alert";
                // Each event definition carries only the one-based label as its localized name.
                var def = new DriverEntityEventDefinition(null, new DriverEntityLocalizedString(label, null));
                var metadata = new DriverEntityEventMetadata(true, null);
                var inst = new ManuallyRaisedEventInstance(eventId, def, metadata);
                AddEvent(this, eventId, inst);
                // Stored by position so RaiseAlertEvents can find the instance after it turns a
                // recorder channel id into a list position.
                _channelAlertEvents[i] = inst;
            }

            CrestronConsole.PrintLine(string.Format("RegisterChannelAlertEvents: Registered {0} channel events", _channelAlertEvents.Count));
            // Raised once after all removes and adds, so consumers re-read the event set a single
            // time.
            RaiseDefinitionChangedEvent();
        }

        /// <summary>
        /// Called last in ProcessAlert, after the properties are pushed. The overall event fires
        /// for every alert, and the per-channel one only when the alert's channel id is in the
        /// current list.
        /// </summary>
        private void RaiseAlertEvents(NVRAlertEvent alert)
        {
            // The raw recorder type string is preferred. The mapped enum name is used only when
            // AlertTypeRaw is null.
            string eventType = alert.AlertTypeRaw ?? alert.AlertType.ToString();
            // Both events carry this same value, so the channel is known from the event id, not
            // from the value.
            var dv = new DriverEntityValue(eventType);

            // onAlertReceived is raised before the per-channel lookup, so it fires even when that
            // lookup finds nothing.
            RaiseEntityEvent(new DriverEntityEvent("onAlertReceived", dv));

            // Keys of _channelAlertEvents are list positions 0..n-1, and alert.ChannelId comes
            // from the recorder, so the event is that of the position holding this channel.
            // Alerts on a channel not in the list still raise onAlertReceived above.
            int position;
            // FindIndex gives -1 when no channel matches. -1 is never a key, so TryGetValue fails
            // and no per-channel event fires.
            lock (_channelListLock) position = _channelList.FindIndex(c => c.ChannelId == alert.ChannelId);
            if (_channelAlertEvents.TryGetValue(position, out var chInst))
            {
                chInst.RaiseEvent(dv);
            }
        }

        /// <summary>
        /// Turns the alarm subscription on or off at runtime. Before any service exists, disabling
        /// yields -1 and changes nothing, while enabling yields false and clears AlertsEnabled.
        /// </summary>
        [EntityCommand(Id = "setAlertsEnabled")]
        public void SetAlertsEnabled(string value)
        {
            // An unparseable value throws here, before anything is sent to the recorder or any
            // property is pushed.
            bool enable = ParseBool(value);
            CrestronConsole.PrintLine(string.Format("SetAlertsEnabled: value={0}, parsed={1}", value, enable));
            if (!enable)
            {
                // A return of 0 from UnsubscribeDevice counts as success. Any other value leaves
                // AlertsEnabled as it was.
                int result = _nvrAlarmService?.UnsubscribeDevice(_host) ?? -1;
                if (result == 0)
                {
                    AlertsEnabled = false;
                }
            }
            else
            {
                // A failed subscribe sets AlertsEnabled false. The property is pushed after either
                // branch.
                bool subscribed = _nvrAlarmService?.SubscribeDevice(_host) ?? false;
                if (subscribed)
                {
                    AlertsEnabled = true;
                }
                else
                {
                    AlertsEnabled = false;
                }
            }
            // The id is the property name in camel case, the pattern every NotifyPropertyChanged
            // call here follows. It is pushed even when the value did not change.
            NotifyPropertyChanged("alertsEnabled", new DriverEntityValue(AlertsEnabled));
        }

        /// <summary>
        /// Counts every channel, including those past the ten fixed slots and the twenty list
        /// slots.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public int ChannelCount { get { return _channelList.Count; } }

        /// <summary>
        /// IsOnline comes from the last channel query and is not refreshed between queries, so this
        /// count changes only after a query.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public int OnlineChannelCount { get { return _channelList.Count(c => c.IsOnline); } }

        /// <summary>
        /// For example, 12 channels with 9 online give "12 ch  Online 9", with two spaces before
        /// Online.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelSummary
        {
            get
            {
                int total = _channelList.Count;
                int online = _channelList.Count(c => c.IsOnline);
                return string.Format("{0} ch  Online {1}", total, online);
            }
        }

        /// <summary>
        /// Lets the UI re-query at any time. Before a host and service exist it only logs.
        /// </summary>
        [EntityCommand(Id = "refreshChannels")]
        public void RefreshChannelsCommand()
        {
            QueryAndReportChannels();
        }

        /// <summary>
        /// True once there are more than eight channels: 9 channels give true and 8 give false.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ShowMoreChannelsButton { get { return _channelList.Count > 8; } }

        /// <summary>
        /// Any position outside the list gives null, which the callers turn into empty text.
        /// </summary>
        private NVRChannelInfo GetChannelByIndex(int index)
        {
            if (index < 0 || index >= _channelList.Count) return null;
            return _channelList[index];
        }

        /// <summary>
        /// Used by the fixed ChannelN Status slots. A valid position gives Online or Offline,
        /// anything else gives "".
        /// </summary>
        private string GetChannelStatus(int index)
        {
            var ch = GetChannelByIndex(index);
            if (ch == null) return "";
            return ch.IsOnline ? "Online" : "Offline";
        }

        /// <summary>
        /// Visibility is only whether the position exists, so fixed slot N shows when at least N
        /// channels are known.
        /// </summary>
        private bool GetChannelVisible(int index)
        {
            return index >= 0 && index < _channelList.Count;
        }

        /// <summary>
        /// Fixed slots 1 to 10 read positions 0 to 9. Channels past the tenth have no fixed slot
        /// and show only in the list slots, up to the twentieth.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel1Name { get { return GetChannelName(0); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel1Status { get { return GetChannelStatus(0); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel1Visible { get { return GetChannelVisible(0); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel2Name { get { return GetChannelName(1); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel2Status { get { return GetChannelStatus(1); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel2Visible { get { return GetChannelVisible(1); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel3Name { get { return GetChannelName(2); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel3Status { get { return GetChannelStatus(2); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel3Visible { get { return GetChannelVisible(2); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel4Name { get { return GetChannelName(3); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel4Status { get { return GetChannelStatus(3); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel4Visible { get { return GetChannelVisible(3); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel5Name { get { return GetChannelName(4); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel5Status { get { return GetChannelStatus(4); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel5Visible { get { return GetChannelVisible(4); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel6Name { get { return GetChannelName(5); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel6Status { get { return GetChannelStatus(5); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel6Visible { get { return GetChannelVisible(5); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel7Name { get { return GetChannelName(6); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel7Status { get { return GetChannelStatus(6); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel7Visible { get { return GetChannelVisible(6); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel8Name { get { return GetChannelName(7); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel8Status { get { return GetChannelStatus(7); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel8Visible { get { return GetChannelVisible(7); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel9Name { get { return GetChannelName(8); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel9Status { get { return GetChannelStatus(8); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel9Visible { get { return GetChannelVisible(8); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel10Name { get { return GetChannelName(9); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Channel10Status { get { return GetChannelStatus(9); } }
        /// <summary>
        /// The tenth fixed slot is the last; NotifyAllChannelsListProperties loops over exactly
        /// these ten.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Channel10Visible { get { return GetChannelVisible(9); } }

        /// <summary>
        /// Fetches channels from the recorder and republishes every channel slot and per-channel
        /// event. It runs after a successful subscription and on refreshChannels.
        /// _selectedChannelIndex is left alone, so after a refresh the same position may name a
        /// different channel.
        /// </summary>
        private void QueryAndReportChannels()
        {
            // Without a host or service, list, properties and events stay untouched and only a log
            // line is written.
            if (string.IsNullOrEmpty(_host) || _nvrAlarmService == null)
            {
                CrestronConsole.PrintLine("QueryAndReportChannels: NVR not initialized");
                return;
            }

            try
            {
                // The result is tested for null and for Count, so both an absent and an empty
                // answer lead to the clearing branch below.
                var result = _nvrAlarmService.QueryChannels(_host);
                if (result != null && result.Count > 0)
                {
                    lock (_channelListLock)
                    {
                        // A new list replaces the old one under the lock. Getters read
                        // _channelList directly and see either the old or the new list, never a
                        // partly filled one. Missing names become "Channel <ID>". SupportsPTZ and
                        // SupportsLightControl are set true and IsRecording false for every
                        // channel.
                        _channelList = result.Select(c => new NVRChannelInfo
                        {
                            ChannelId = c.ID,
                            ChannelName = c.Name ?? "Channel " + c.ID,
                            IsOnline = c.IsOnline,
                            IsRecording = false,
                            CameraIP = c.AddressInfo?.Address ?? "",
                            SupportsPTZ = true,
                            SupportsLightControl = true
                        }).ToList();
                    }
                    // The count is read after the lock is released, from the list that was just
                    // assigned.
                    CrestronConsole.PrintLine("QueryAndReportChannels: Found " + _channelList.Count + " channels");

                    // Channel properties are pushed before the per-channel events are
                    // re-registered.
                    NotifyAllChannelsListProperties();
                    // Events are rebuilt on every successful query, even when the count is the
                    // same as before; the event ids depend only on the count.
                    RegisterChannelAlertEvents(_channelList.Count);
                }
                else
                {
                    // A null or empty result clears the list and removes all per-channel events.
                    // An exception leaves the list and events as they were.
                    CrestronConsole.PrintLine("QueryAndReportChannels: No channels found");
                    lock (_channelListLock)
                    {
                        // Clear empties the current list object in place instead of assigning a
                        // new one.
                        _channelList.Clear();
                    }
                    NotifyAllChannelsListProperties();
                    // With a count of 0 this only removes the earlier events and raises the
                    // definition change.
                    RegisterChannelAlertEvents(0);
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("QueryAndReportChannels: Exception: " + ex.Message);
                ErrorLog.Error("QueryAndReportChannels: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Pushes every property derived from the channel list: four summary values, ten fixed
        /// slots and twenty list slots, 4 + 30 + 60 = 94 notifications per call. The selected
        /// channel properties are not part of it.
        /// </summary>
        private void NotifyAllChannelsListProperties()
        {
            // Counts are wrapped as long, as every count notification in this class is.
            NotifyPropertyChanged("channelCount", new DriverEntityValue((long)ChannelCount));
            NotifyPropertyChanged("onlineChannelCount", new DriverEntityValue((long)OnlineChannelCount));
            NotifyPropertyChanged("channelSummary", new DriverEntityValue(ChannelSummary));
            NotifyPropertyChanged("showMoreChannelsButton", new DriverEntityValue(ShowMoreChannelsButton));

            // All fixed slots are pushed every time: 1..10 and 1..CHANNELS_PAGE_SIZE. Slots past
            // the channel count get empty text and Visible false, which clears stale entries.
            for (int i = 1; i <= 10; i++)
            {
                // Slot i reads position i - 1, so channel1Name shows the first channel in the
                // list.
                NotifyPropertyChanged("channel" + i + "Name", new DriverEntityValue(GetChannelName(i - 1)));
                NotifyPropertyChanged("channel" + i + "Status", new DriverEntityValue(GetChannelStatus(i - 1)));
                NotifyPropertyChanged("channel" + i + "Visible", new DriverEntityValue(GetChannelVisible(i - 1)));
            }
            for (int i = 1; i <= CHANNELS_PAGE_SIZE; i++)
            {
                // The list helpers take the one-based slot directly. Each of the three calls
                // copies up to twenty channels under the lock, so this loop makes sixty copies.
                NotifyPropertyChanged("channelList" + i + "Name", new DriverEntityValue(GetChannelListName(i)));
                NotifyPropertyChanged("channelList" + i + "Status", new DriverEntityValue(GetChannelListStatus(i)));
                NotifyPropertyChanged("channelList" + i + "Visible", new DriverEntityValue(GetChannelListVisible(i)));
            }
        }

        /// <summary>
        /// The D prefix numbers list positions, not recorder ids, so a recorder channel 5 at
        /// position 0 still shows as D1.
        /// </summary>
        private string GetChannelName(int index)
        {
            // For example, index 0 named "Gate" and online gives "D1 Gate [Online]". An
            // out-of-range index gives "".
            return (index >= 0 && index < _channelList.Count) ? $"D{index + 1} {_channelList[index].ChannelName} [{(_channelList[index].IsOnline ? "Online" : "Offline")}]" : "";
        }

        /// <summary>
        /// Gives the same text as GetChannelStatus, computed inline with its own range check.
        /// </summary>
        private string GetChannelStatusText(int index)
        {
            return (index >= 0 && index < _channelList.Count) ? (_channelList[index].IsOnline ? "Online" : "Offline") : "";
        }

        /// <summary>
        /// Always the first CHANNELS_PAGE_SIZE (20) channels; there is no page offset. Channels
        /// past the 20th have no list slot. The result is a copy taken under the lock.
        /// </summary>
        private List<NVRChannelInfo> GetChannelsForPage()
        {
            lock (_channelListLock)
            {
                return _channelList.Take(CHANNELS_PAGE_SIZE).ToList();
            }
        }

        /// <summary>
        /// index is 1-based here and produces the same text as GetChannelName(index - 1).
        /// </summary>
        private string GetChannelListName(int index)
        {
            // The copy is taken under the lock, so the range check and the channel read both come
            // from one snapshot.
            var channels = GetChannelsForPage();
            if (index >= 1 && index <= channels.Count)
            {
                var ch = channels[index - 1];
                // The slot number itself is the D prefix, which equals position + 1.
                return $"D{index} {ch.ChannelName} [{(ch.IsOnline ? "Online" : "Offline")}]";
            }
            return "";
        }

        /// <summary>
        /// A one-based slot within the copied first twenty gives Online or Offline; any other slot
        /// gives "".
        /// </summary>
        private string GetChannelListStatus(int index)
        {
            var channels = GetChannelsForPage();
            if (index >= 1 && index <= channels.Count)
            {
                return channels[index - 1].IsOnline ? "Online" : "Offline";
            }
            return "";
        }

        /// <summary>
        /// With 7 channels, slots 1 to 7 are visible and slots 8 to 20 are hidden.
        /// </summary>
        private bool GetChannelListVisible(int index)
        {
            var channels = GetChannelsForPage();
            return index >= 1 && index <= channels.Count;
        }

        /// <summary>
        /// List slots 1 to 20 cover positions 0 to 19 through the one-based helpers. For the first
        /// ten they show the same text as the fixed slots.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList1Name { get { return GetChannelListName(1); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList1Status { get { return GetChannelListStatus(1); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList1Visible { get { return GetChannelListVisible(1); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList2Name { get { return GetChannelListName(2); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList2Status { get { return GetChannelListStatus(2); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList2Visible { get { return GetChannelListVisible(2); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList3Name { get { return GetChannelListName(3); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList3Status { get { return GetChannelListStatus(3); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList3Visible { get { return GetChannelListVisible(3); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList4Name { get { return GetChannelListName(4); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList4Status { get { return GetChannelListStatus(4); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList4Visible { get { return GetChannelListVisible(4); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList5Name { get { return GetChannelListName(5); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList5Status { get { return GetChannelListStatus(5); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList5Visible { get { return GetChannelListVisible(5); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList6Name { get { return GetChannelListName(6); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList6Status { get { return GetChannelListStatus(6); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList6Visible { get { return GetChannelListVisible(6); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList7Name { get { return GetChannelListName(7); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList7Status { get { return GetChannelListStatus(7); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList7Visible { get { return GetChannelListVisible(7); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList8Name { get { return GetChannelListName(8); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList8Status { get { return GetChannelListStatus(8); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList8Visible { get { return GetChannelListVisible(8); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList9Name { get { return GetChannelListName(9); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList9Status { get { return GetChannelListStatus(9); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList9Visible { get { return GetChannelListVisible(9); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList10Name { get { return GetChannelListName(10); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList10Status { get { return GetChannelListStatus(10); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList10Visible { get { return GetChannelListVisible(10); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList11Name { get { return GetChannelListName(11); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList11Status { get { return GetChannelListStatus(11); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList11Visible { get { return GetChannelListVisible(11); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList12Name { get { return GetChannelListName(12); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList12Status { get { return GetChannelListStatus(12); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList12Visible { get { return GetChannelListVisible(12); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList13Name { get { return GetChannelListName(13); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList13Status { get { return GetChannelListStatus(13); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList13Visible { get { return GetChannelListVisible(13); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList14Name { get { return GetChannelListName(14); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList14Status { get { return GetChannelListStatus(14); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList14Visible { get { return GetChannelListVisible(14); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList15Name { get { return GetChannelListName(15); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList15Status { get { return GetChannelListStatus(15); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList15Visible { get { return GetChannelListVisible(15); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList16Name { get { return GetChannelListName(16); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList16Status { get { return GetChannelListStatus(16); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList16Visible { get { return GetChannelListVisible(16); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList17Name { get { return GetChannelListName(17); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList17Status { get { return GetChannelListStatus(17); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList17Visible { get { return GetChannelListVisible(17); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList18Name { get { return GetChannelListName(18); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList18Status { get { return GetChannelListStatus(18); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList18Visible { get { return GetChannelListVisible(18); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList19Name { get { return GetChannelListName(19); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList19Status { get { return GetChannelListStatus(19); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList19Visible { get { return GetChannelListVisible(19); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList20Name { get { return GetChannelListName(20); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ChannelList20Status { get { return GetChannelListStatus(20); } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ChannelList20Visible { get { return GetChannelListVisible(20); } }

        /// <summary>
        /// _selectedChannelIndex is a list position. If the list shrinks below it, the name reads
        /// "No Channel Selected" while the stored position stays as it was.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string SelectedChannelName
        {
            get
            {
                if (_selectedChannelIndex >= 0 && _selectedChannelIndex < _channelList.Count)
                {
                    return _channelList[_selectedChannelIndex].ChannelName;
                }
                return "No Channel Selected";
            }
        }

        /// <summary>
        /// Reads the online flag from the last query. An out-of-range position gives empty text
        /// rather than a placeholder.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string SelectedChannelStatus
        {
            get
            {
                if (_selectedChannelIndex >= 0 && _selectedChannelIndex < _channelList.Count)
                {
                    return _channelList[_selectedChannelIndex].IsOnline ? "Online" : "Offline";
                }
                return "";
            }
        }

        /// <summary>
        /// channelIndex is a list position. Out-of-range values are ignored and keep the current
        /// selection.
        /// </summary>
        public void SelectChannel(int channelIndex)
        {
            // Selecting the position that is already selected still logs and pushes the selected
            // properties again.
            if (channelIndex >= 0 && channelIndex < _channelList.Count)
            {
                _selectedChannelIndex = channelIndex;
                CrestronConsole.PrintLine(string.Format("SelectChannel: Selected channel {0} ({1})", _selectedChannelIndex, SelectedChannelName));
                // Only name and status are pushed. PTZ, zoom and the other commands read
                // _selectedChannelIndex directly on their next call.
                NotifySelectedChannelProperties();
            }
        }

        /// <summary>
        /// Fixed slot commands pass zero-based positions 0 to 9, matching the Channel1 to Channel10
        /// slots.
        /// </summary>
        [EntityCommand(Id = "selectChannel1")]
        public void SelectChannel1Command()
        {
            SelectChannel(0);
        }
        [EntityCommand(Id = "selectChannel2")]
        public void SelectChannel2Command()
        {
            SelectChannel(1);
        }
        [EntityCommand(Id = "selectChannel3")]
        public void SelectChannel3Command()
        {
            SelectChannel(2);
        }
        [EntityCommand(Id = "selectChannel4")]
        public void SelectChannel4Command()
        {
            SelectChannel(3);
        }
        [EntityCommand(Id = "selectChannel5")]
        public void SelectChannel5Command()
        {
            SelectChannel(4);
        }
        [EntityCommand(Id = "selectChannel6")]
        public void SelectChannel6Command()
        {
            SelectChannel(5);
        }
        [EntityCommand(Id = "selectChannel7")]
        public void SelectChannel7Command()
        {
            SelectChannel(6);
        }
        [EntityCommand(Id = "selectChannel8")]
        public void SelectChannel8Command()
        {
            SelectChannel(7);
        }
        [EntityCommand(Id = "selectChannel9")]
        public void SelectChannel9Command()
        {
            SelectChannel(8);
        }
        [EntityCommand(Id = "selectChannel10")]
        public void SelectChannel10Command()
        {
            SelectChannel(9);
        }

        /// <summary>
        /// List slot commands pass the one-based slot number, which SelectChannelFromList turns
        /// into a position.
        /// </summary>
        [EntityCommand(Id = "selectChannelList1")]
        public void SelectChannelList1Command()
        {
            SelectChannelFromList(1);
        }
        [EntityCommand(Id = "selectChannelList2")]
        public void SelectChannelList2Command()
        {
            SelectChannelFromList(2);
        }
        [EntityCommand(Id = "selectChannelList3")]
        public void SelectChannelList3Command()
        {
            SelectChannelFromList(3);
        }
        [EntityCommand(Id = "selectChannelList4")]
        public void SelectChannelList4Command()
        {
            SelectChannelFromList(4);
        }
        [EntityCommand(Id = "selectChannelList5")]
        public void SelectChannelList5Command()
        {
            SelectChannelFromList(5);
        }
        [EntityCommand(Id = "selectChannelList6")]
        public void SelectChannelList6Command()
        {
            SelectChannelFromList(6);
        }
        [EntityCommand(Id = "selectChannelList7")]
        public void SelectChannelList7Command()
        {
            SelectChannelFromList(7);
        }
        [EntityCommand(Id = "selectChannelList8")]
        public void SelectChannelList8Command()
        {
            SelectChannelFromList(8);
        }
        [EntityCommand(Id = "selectChannelList9")]
        public void SelectChannelList9Command()
        {
            SelectChannelFromList(9);
        }
        [EntityCommand(Id = "selectChannelList10")]
        public void SelectChannelList10Command()
        {
            SelectChannelFromList(10);
        }
        [EntityCommand(Id = "selectChannelList11")]
        public void SelectChannelList11Command()
        {
            SelectChannelFromList(11);
        }
        [EntityCommand(Id = "selectChannelList12")]
        public void SelectChannelList12Command()
        {
            SelectChannelFromList(12);
        }
        [EntityCommand(Id = "selectChannelList13")]
        public void SelectChannelList13Command()
        {
            SelectChannelFromList(13);
        }
        [EntityCommand(Id = "selectChannelList14")]
        public void SelectChannelList14Command()
        {
            SelectChannelFromList(14);
        }
        [EntityCommand(Id = "selectChannelList15")]
        public void SelectChannelList15Command()
        {
            SelectChannelFromList(15);
        }
        [EntityCommand(Id = "selectChannelList16")]
        public void SelectChannelList16Command()
        {
            SelectChannelFromList(16);
        }
        [EntityCommand(Id = "selectChannelList17")]
        public void SelectChannelList17Command()
        {
            SelectChannelFromList(17);
        }
        [EntityCommand(Id = "selectChannelList18")]
        public void SelectChannelList18Command()
        {
            SelectChannelFromList(18);
        }
        [EntityCommand(Id = "selectChannelList19")]
        public void SelectChannelList19Command()
        {
            SelectChannelFromList(19);
        }
        [EntityCommand(Id = "selectChannelList20")]
        public void SelectChannelList20Command()
        {
            SelectChannelFromList(20);
        }

        /// <summary>
        /// The slot number is 1-based and limited to the first 20 channels. It becomes list
        /// position listIndex - 1.
        /// </summary>
        private void SelectChannelFromList(int listIndex)
        {
            // Checking against the copy of up to twenty rejects slots past the list length, such
            // as slot 15 when only 12 channels exist.
            var channels = GetChannelsForPage();
            if (listIndex >= 1 && listIndex <= channels.Count)
            {
                SelectChannel(listIndex - 1);
            }
        }

        /// <summary>
        /// Called after each successful selection. Channel queries do not call it.
        /// </summary>
        private void NotifySelectedChannelProperties()
        {
            NotifyPropertyChanged("selectedChannelName", new DriverEntityValue(SelectedChannelName));
            NotifyPropertyChanged("selectedChannelStatus", new DriverEntityValue(SelectedChannelStatus));
        }

        /// <summary>
        /// Each UI button calls the parameterized method with High and a speed of 0.5.
        /// </summary>
        [EntityCommand(Id = "panLeft")]
        public void PanLeftCommand()
        {
            PanLeft(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        [EntityCommand(Id = "panRight")]
        public void PanRightCommand()
        {
            PanRight(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        [EntityCommand(Id = "tiltUp")]
        public void TiltUpCommand()
        {
            TiltUp(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        [EntityCommand(Id = "tiltDown")]
        public void TiltDownCommand()
        {
            TiltDown(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        /// <summary>
        /// The speed is negated so a positive input pans left, and null becomes 0.5. For example,
        /// speed 0.8 gives (-0.8, 0), which SendPanTiltCommand turns into Left.
        /// </summary>
        public void PanLeft(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(DefaultValue = 0.5, OptionalParameter = true)] double? speed)
        {
            SendPanTiltCommand(-(speed ?? 0.5), 0);
        }

        /// <summary>
        /// Speed 0.8 gives (0.8, 0), which becomes Right. An explicit 0 gives (0, 0), which sends a
        /// Stop pulse.
        /// </summary>
        public void PanRight(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(DefaultValue = 0.5, OptionalParameter = true)] double? speed)
        {
            SendPanTiltCommand(speed ?? 0.5, 0);
        }

        /// <summary>
        /// A positive tilt speed means Up; the default 0.5 gives (0, 0.5).
        /// </summary>
        public void TiltUp(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(DefaultValue = 0.5, OptionalParameter = true)] double? speed)
        {
            SendPanTiltCommand(0, speed ?? 0.5);
        }

        /// <summary>
        /// The tilt speed is negated, so speed 0.5 gives (0, -0.5), which becomes Down.
        /// </summary>
        public void TiltDown(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(DefaultValue = 0.5, OptionalParameter = true)] double? speed)
        {
            SendPanTiltCommand(0, -(speed ?? 0.5));
        }

        /// <summary>
        /// Turns a pan and tilt pair into one PTZ direction and sends it as a short pulse to the
        /// selected list position. It returns silently when not configured. The only writes of
        /// _selectedChannelIndex here store a checked position or 0, so the negative check does not
        /// trip in practice.
        /// </summary>
        private void SendPanTiltCommand(double panSpeed, double tiltSpeed)
        {
            if (string.IsNullOrEmpty(_host) || _nvrAlarmService == null || _selectedChannelIndex < 0)
            {
                return;
            }

            try
            {
                NVRAlarmService.PTZCommand cmd = NVRAlarmService.PTZCommand.Stop;
                // When both speeds are non-zero, tilt decides the direction. When both are zero
                // the command stays Stop.
                if (tiltSpeed == 0)
                {
                    if (panSpeed < 0) cmd = NVRAlarmService.PTZCommand.Left;
                    else if (panSpeed > 0) cmd = NVRAlarmService.PTZCommand.Right;
                }
                else
                {
                    if (tiltSpeed > 0) cmd = NVRAlarmService.PTZCommand.Up;
                    else if (tiltSpeed < 0) cmd = NVRAlarmService.PTZCommand.Down;
                }

                if (tiltSpeed == 0 && panSpeed == 0)
                {
                    cmd = NVRAlarmService.PTZCommand.Stop;
                }

                // Each command is a 500 ms pulse: start, wait, stop. The wait blocks the calling
                // thread. If the first call throws, the stop is not sent. The speeds only choose
                // the direction, and 5 is passed as the fixed speed argument. _selectedChannelIndex
                // is the position in _channelList, not NVRChannelInfo.ChannelId.
                _nvrAlarmService.PTZControl(_host, _selectedChannelIndex, cmd, 5);
                Thread.Sleep(500);
                _nvrAlarmService.PTZControl(_host, _selectedChannelIndex, NVRAlarmService.PTZCommand.Stop, 5);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("SendPanTiltCommand failed: " + ex.Message);
                ErrorLog.Error("SendPanTiltCommand failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Zoom buttons also pass 0.5; SendZoomCommand looks only at its sign.
        /// </summary>
        [EntityCommand(Id = "zoomIn")]
        public void ZoomInCommand()
        {
            ZoomIn(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        [EntityCommand(Id = "zoomOut")]
        public void ZoomOutCommand()
        {
            ZoomOut(NVR_RALDERIA_EventManager.Definitions.CommandFunction.High, 0.5);
        }

        /// <summary>
        /// The speed is passed on unchanged, so a positive value zooms in.
        /// </summary>
        public void ZoomIn(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(OptionalParameter = true)] double speed)
        {
            SendZoomCommand(speed);
        }

        /// <summary>
        /// The speed is negated: 0.5 becomes -0.5 and zooms out. A speed of 0 sends Stop from
        /// either direction.
        /// </summary>
        public void ZoomOut(
            [EntityParameter] NVR_RALDERIA_EventManager.Definitions.CommandFunction action,
            [EntityParameter(OptionalParameter = true)] double speed)
        {
            SendZoomCommand(-speed);
        }

        /// <summary>
        /// A positive speed zooms in, a negative one zooms out, and zero sends a Stop pulse. It
        /// uses the same 500 ms start-wait-stop sequence as pan and tilt, on the selected list
        /// position.
        /// </summary>
        private void SendZoomCommand(double zoomSpeed)
        {
            if (string.IsNullOrEmpty(_host) || _nvrAlarmService == null || _selectedChannelIndex < 0)
            {
                return;
            }

            try
            {
                NVRAlarmService.PTZCommand cmd;
                // The sign alone chooses the command. The magnitude is dropped and 5 is sent, as
                // for pan and tilt.
                if (zoomSpeed > 0)
                    cmd = NVRAlarmService.PTZCommand.ZoomIn;
                else if (zoomSpeed < 0)
                    cmd = NVRAlarmService.PTZCommand.ZoomOut;
                else
                    cmd = NVRAlarmService.PTZCommand.Stop;

                _nvrAlarmService.PTZControl(_host, _selectedChannelIndex, cmd, 5);
                Thread.Sleep(500);
                _nvrAlarmService.PTZControl(_host, _selectedChannelIndex, NVRAlarmService.PTZCommand.Stop, 5);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("SendZoomCommand failed: " + ex.Message);
                ErrorLog.Error("SendZoomCommand failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each menu command logs and then sends one button code through SendHMICtrl; this one uses
        /// code 1.
        /// </summary>
        [EntityCommand(Id = "hmiUp")]
        public void HmiUpCommand()
        {
            CrestronConsole.PrintLine("HmiUpCommand: triggered (UI button or remote directionalUp)");
            SendHMICtrl(1);
        }

        [EntityCommand(Id = "hmiDown")]
        public void HmiDownCommand()
        {
            CrestronConsole.PrintLine("HmiDownCommand: triggered (UI button or remote directionalDown)");
            SendHMICtrl(2);
        }

        [EntityCommand(Id = "hmiLeft")]
        public void HmiLeftCommand()
        {
            CrestronConsole.PrintLine("HmiLeftCommand: triggered (UI button or remote directionalLeft)");
            SendHMICtrl(3);
        }

        [EntityCommand(Id = "hmiRight")]
        public void HmiRightCommand()
        {
            CrestronConsole.PrintLine("HmiRightCommand: triggered (UI button or remote directionalRight)");
            SendHMICtrl(4);
        }

        [EntityCommand(Id = "hmiOk")]
        public void HmiOkCommand()
        {
            CrestronConsole.PrintLine("HmiOkCommand: triggered (UI button or remote select)");
            SendHMICtrl(5);
        }

        /// <summary>
        /// Back uses code 6, the last of the six codes these commands send.
        /// </summary>
        [EntityCommand(Id = "hmiBack")]
        public void HmiBackCommand()
        {
            CrestronConsole.PrintLine("HmiBackCommand: triggered (UI button or remote back)");
            SendHMICtrl(6);
        }

        /// <summary>
        /// Button codes 1 to 6 go with up, down, left, right, ok and back in the commands above.
        /// Nothing is sent before a host and service exist.
        /// </summary>
        private void SendHMICtrl(uint button)
        {
            // Unlike the PTZ paths, this one logs when unconfigured. The call targets the recorder
            // as a whole and takes no channel argument, so the selected channel does not matter.
            if (string.IsNullOrEmpty(_host) || _nvrAlarmService == null)
            {
                CrestronConsole.PrintLine("SendHMICtrl: NVR not initialized");
                return;
            }

            try
            {
                // The same button is sent twice, with second argument 1 and then 2, 200 ms apart.
                // If the first call throws, the second is skipped.
                _nvrAlarmService.HMICtrl(_host, button, 1);
                Thread.Sleep(200);
                _nvrAlarmService.HMICtrl(_host, button, 2);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("SendHMICtrl failed: " + ex.Message);
                ErrorLog.Error("SendHMICtrl failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True while any alert is stored, whatever the selected date or acknowledgement.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasAnyAlerts { get { return _alertHistory.Count > 0; } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertSummary
        {
            get
            {
                // For example, 45 stored alerts with 7 unacknowledged give "Total 45 alerts
                // Unacknowledged 7", with two spaces before Unacknowledged.
                int total = _alertHistory.Count;
                int unack = UnacknowledgedCount;
                if (total == 0) return "No alerts";
                return string.Format("Total {0} alerts  Unacknowledged {1}", total, unack);
            }
        }

        /// <summary>
        /// The three card slots show only the newest three arrivals across all dates; the first
        /// needs at least one stored alert.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Alert1Visible { get { return _alertHistory.Count >= 1; } }
        /// <summary>
        /// Card slots count from the end of the list, which is arrival order. The paged list sorts
        /// by Timestamp instead, so the two can show different alerts first when alerts arrive out
        /// of time order.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert1Type { get { lock (_alertsLock) return _alertHistory.Count >= 1 ? FormatAlertLabel(_alertHistory[_alertHistory.Count - 1]) : ""; } }
        /// <summary>
        /// The channel text comes from the alert's own ChannelName, set when the alarm arrived, not
        /// from the current channel list.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert1Channel { get { lock (_alertsLock) return _alertHistory.Count >= 1 ? _alertHistory[_alertHistory.Count - 1].ChannelName : ""; } }
        /// <summary>
        /// Uses FormatAlertTime, so the acknowledged mark appears here as well as on the type
        /// label.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert1Time { get { lock (_alertsLock) return _alertHistory.Count >= 1 ? FormatAlertTime(_alertHistory[_alertHistory.Count - 1]) : ""; } }

        /// <summary>
        /// Needs two stored alerts and shows the second newest arrival.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Alert2Visible { get { return _alertHistory.Count >= 2; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert2Type { get { lock (_alertsLock) return _alertHistory.Count >= 2 ? FormatAlertLabel(_alertHistory[_alertHistory.Count - 2]) : ""; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert2Channel { get { lock (_alertsLock) return _alertHistory.Count >= 2 ? _alertHistory[_alertHistory.Count - 2].ChannelName : ""; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert2Time { get { lock (_alertsLock) return _alertHistory.Count >= 2 ? FormatAlertTime(_alertHistory[_alertHistory.Count - 2]) : ""; } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Alert3Visible { get { return _alertHistory.Count >= 3; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert3Type { get { lock (_alertsLock) return _alertHistory.Count >= 3 ? FormatAlertLabel(_alertHistory[_alertHistory.Count - 3]) : ""; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert3Channel { get { lock (_alertsLock) return _alertHistory.Count >= 3 ? _alertHistory[_alertHistory.Count - 3].ChannelName : ""; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Alert3Time { get { lock (_alertsLock) return _alertHistory.Count >= 3 ? FormatAlertTime(_alertHistory[_alertHistory.Count - 3]) : ""; } }

        /// <summary>
        /// Turns on when there is more than the three cards can show: 4 stored alerts give true, 3
        /// give false.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ShowMoreButton { get { return _alertHistory.Count > 3; } }

        /// <summary>
        /// Card commands pass 1 to 3, counted from the newest arrival.
        /// </summary>
        [EntityCommand(Id = "selectAlert1")]
        public void SelectAlert1Command() { SelectAlertFromHistory(1); }
        [EntityCommand(Id = "selectAlert2")]
        public void SelectAlert2Command() { SelectAlertFromHistory(2); }
        [EntityCommand(Id = "selectAlert3")]
        public void SelectAlert3Command() { SelectAlertFromHistory(3); }

        /// <summary>
        /// List commands pass the one-based row on the current page of the selected date.
        /// </summary>
        [EntityCommand(Id = "selectAlertList1")]
        public void SelectAlertList1Command() { SelectAlertFromList(1); }
        [EntityCommand(Id = "selectAlertList2")]
        public void SelectAlertList2Command() { SelectAlertFromList(2); }
        [EntityCommand(Id = "selectAlertList3")]
        public void SelectAlertList3Command() { SelectAlertFromList(3); }
        [EntityCommand(Id = "selectAlertList4")]
        public void SelectAlertList4Command() { SelectAlertFromList(4); }
        [EntityCommand(Id = "selectAlertList5")]
        public void SelectAlertList5Command() { SelectAlertFromList(5); }
        [EntityCommand(Id = "selectAlertList6")]
        public void SelectAlertList6Command() { SelectAlertFromList(6); }
        [EntityCommand(Id = "selectAlertList7")]
        public void SelectAlertList7Command() { SelectAlertFromList(7); }
        [EntityCommand(Id = "selectAlertList8")]
        public void SelectAlertList8Command() { SelectAlertFromList(8); }
        [EntityCommand(Id = "selectAlertList9")]
        public void SelectAlertList9Command() { SelectAlertFromList(9); }
        [EntityCommand(Id = "selectAlertList10")]
        public void SelectAlertList10Command() { SelectAlertFromList(10); }
        [EntityCommand(Id = "selectAlertList11")]
        public void SelectAlertList11Command() { SelectAlertFromList(11); }
        [EntityCommand(Id = "selectAlertList12")]
        public void SelectAlertList12Command() { SelectAlertFromList(12); }
        [EntityCommand(Id = "selectAlertList13")]
        public void SelectAlertList13Command() { SelectAlertFromList(13); }
        [EntityCommand(Id = "selectAlertList14")]
        public void SelectAlertList14Command() { SelectAlertFromList(14); }
        [EntityCommand(Id = "selectAlertList15")]
        public void SelectAlertList15Command() { SelectAlertFromList(15); }
        [EntityCommand(Id = "selectAlertList16")]
        public void SelectAlertList16Command() { SelectAlertFromList(16); }
        [EntityCommand(Id = "selectAlertList17")]
        public void SelectAlertList17Command() { SelectAlertFromList(17); }
        [EntityCommand(Id = "selectAlertList18")]
        public void SelectAlertList18Command() { SelectAlertFromList(18); }
        [EntityCommand(Id = "selectAlertList19")]
        public void SelectAlertList19Command() { SelectAlertFromList(19); }
        [EntityCommand(Id = "selectAlertList20")]
        public void SelectAlertList20Command() { SelectAlertFromList(20); }

        /// <summary>
        /// Translates the recorder's channel id into a list position before selecting. Unknown ids
        /// are logged and leave the selection unchanged.
        /// </summary>
        private void SelectChannelByNvrId(int nvrChannelId)
        {
            // -1 marks "not found" until the scan succeeds.
            int channelIndex = -1;
            lock (_channelListLock)
            {
                // A linear scan; if the recorder reports the same id twice, the first position
                // wins.
                for (int i = 0; i < _channelList.Count; i++)
                {
                    if (_channelList[i].ChannelId == nvrChannelId)
                    {
                        channelIndex = i;
                        break;
                    }
                }
            }
            if (channelIndex >= 0)
            {
                SelectChannel(channelIndex);
            }
            else
            {
                CrestronConsole.PrintLine(string.Format("SelectChannelByNvrId: NVR channelId={0} not found in channel list", nvrChannelId));
            }
        }

        /// <summary>
        /// Acknowledges one card alert and selects its channel. An index past the history length
        /// does nothing at all: no acknowledgement, no selection and no notification.
        /// </summary>
        private void SelectAlertFromHistory(int indexFromEnd)
        {
            NVRAlertEvent target = null;
            lock (_alertsLock)
            {
                if (_alertHistory.Count >= indexFromEnd)
                {
                    // indexFromEnd 1 is the last appended alert, the same one shown in the Alert1
                    // card slots.
                    target = _alertHistory[_alertHistory.Count - indexFromEnd];
                    // The mark is set under the alerts lock and before the selection, so the cards
                    // pushed below already show it.
                    target.IsAcknowledged = true;
                }
            }
            if (target != null)
            {
                // The lookup is by recorder id. An alert from a channel missing from the list is
                // still acknowledged, while the selection stays as it was.
                SelectChannelByNvrId(target.ChannelId);
                // Both groups are pushed because the same alert can appear in a card and in a row
                // of the dated list.
                NotifyAllAlertCardProperties();
                NotifyAllAlertsListProperties();
            }
        }

        /// <summary>
        /// Resolves the row against the page built when the command runs, newest first for the
        /// selected date, then acknowledges that alert and selects its channel.
        /// </summary>
        private void SelectAlertFromList(int listIndex)
        {
            int total;
            var items = GetFilteredAlertsForPage(out total);
            if (listIndex >= 1 && listIndex <= items.Count)
            {
                // items is a fresh list, but its elements are the same objects held in
                // _alertHistory. Setting IsAcknowledged here therefore marks the stored alert.
                var item = items[listIndex - 1];
                lock (_alertsLock)
                {
                    item.IsAcknowledged = true;
                }
                SelectChannelByNvrId(item.ChannelId);
                NotifyAllAlertCardProperties();
                NotifyAllAlertsListProperties();
            }
        }

        /// <summary>
        /// Year-month-day text of the date whose alerts the list shows.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string SelectedAlertsDateDisplay { get { return _selectedAlertsDate.ToString("yyyy-MM-dd"); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertsPageIndicator
        {
            get
            {
                int total = GetFilteredAlertsCount();
                // With no alerts on the selected date the text has no page number at all.
                if (total == 0) return "Total 0 alerts";
                // Ceiling division: 45 alerts give ceil(45 / 20) = 3 pages, shown as "Page 2 of 3
                // pages (45 alerts)" on page 2. The count covers the selected date only.
                int totalPages = (int)Math.Ceiling((double)total / ALERTS_PAGE_SIZE);
                return string.Format("Page {0} of {1} pages ({2} alerts)", _alertsListCurrentPage, totalPages, total);
            }
        }

        /// <summary>
        /// Page 1 is the floor, so this is false on the first page whatever the count.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasPrevAlertsPage { get { return _alertsListCurrentPage > 1; } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasNextAlertsPage
        {
            get
            {
                int total = GetFilteredAlertsCount();
                int totalPages = (int)Math.Ceiling((double)total / ALERTS_PAGE_SIZE);
                // With no alerts totalPages is 0, so this is false.
                return _alertsListCurrentPage < totalPages && totalPages > 0;
            }
        }

        /// <summary>
        /// True when the selected date has no alerts, even when other dates do.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertsListEmpty { get { return GetFilteredAlertsCount() == 0; } }

        /// <summary>
        /// Compares calendar dates only, so every alert whose Timestamp falls on the selected day
        /// counts, whatever its time of day.
        /// </summary>
        private int GetFilteredAlertsCount()
        {
            lock (_alertsLock)
            {
                return _alertHistory.Count(a => a.Timestamp.Date == _selectedAlertsDate.Date);
            }
        }

        private List<NVRAlertEvent> GetFilteredAlertsForPage(out int totalCount)
        {
            lock (_alertsLock)
            {
                // Only alerts of the selected date, newest first by Timestamp. Page 3 skips 40 and
                // takes up to 20. A page past the end yields an empty list. The filtered copy is
                // rebuilt on every call, and every slot getter calls this.
                var filtered = _alertHistory.Where(a => a.Timestamp.Date == _selectedAlertsDate.Date)
                    .OrderByDescending(a => a.Timestamp).ToList();
                totalCount = filtered.Count;
                int skip = (_alertsListCurrentPage - 1) * ALERTS_PAGE_SIZE;
                return filtered.Skip(skip).Take(ALERTS_PAGE_SIZE).ToList();
            }
        }

        /// <summary>
        /// Returns the three texts of one row. Each call builds and sorts the filtered page again,
        /// so reading one row's type, channel and time through the three properties sorts three
        /// times.
        /// </summary>
        private (string type, string channel, string time) GetAlertListDisplay(int index)
        {
            int total;
            var items = GetFilteredAlertsForPage(out total);
            // index is zero-based within the current page. Out of range gives three empty strings.
            if (index < 0 || index >= items.Count) return ("", "", "");
            var a = items[index];
            return (FormatAlertLabel(a), a.ChannelName, FormatAlertTime(a));
        }

        /// <summary>
        /// The type text is the name of the mapped AlertType enum, not AlertTypeRaw, so a raw type
        /// mapped to Other shows as Other.
        /// </summary>
        private string FormatAlertLabel(NVRAlertEvent a)
        {
            string ackMark = a.IsAcknowledged ? " [Acknowledged]" : "";
            // For example, ChannelId 3, MotionDetection at 14:05:09, acknowledged, gives "D3
            // MotionDetection · 14:05:09 [Acknowledged]". ChannelId is used as given, while
            // channel slot names number list positions from 1.
            return string.Format("D{0} {1} · {2:HH:mm:ss}{3}", a.ChannelId, a.AlertType, a.Timestamp, ackMark);
        }

        /// <summary>
        /// Shows date and time to the second, while the label shows the time only; both append the
        /// acknowledged mark.
        /// </summary>
        private string FormatAlertTime(NVRAlertEvent a)
        {
            string ackMark = a.IsAcknowledged ? " [Acknowledged]" : "";
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}{1}", a.Timestamp, ackMark);
        }

        /// <summary>
        /// A row is visible when it exists on the current page. With 45 alerts on the date, page 3
        /// holds 5, so rows 0 to 4 show and 5 to 19 are hidden.
        /// </summary>
        private bool IsAlertListItemVisible(int zeroBasedIndex)
        {
            int total;
            var items = GetFilteredAlertsForPage(out total);
            return zeroBasedIndex >= 0 && zeroBasedIndex < items.Count;
        }

        /// <summary>
        /// List rows 1 to 20 read zero-based rows 0 to 19 of the current page.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList1Type { get { return GetAlertListDisplay(0).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList1Channel { get { return GetAlertListDisplay(0).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList1Time { get { return GetAlertListDisplay(0).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList1Visible { get { return IsAlertListItemVisible(0); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList2Type { get { return GetAlertListDisplay(1).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList2Channel { get { return GetAlertListDisplay(1).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList2Time { get { return GetAlertListDisplay(1).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList2Visible { get { return IsAlertListItemVisible(1); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList3Type { get { return GetAlertListDisplay(2).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList3Channel { get { return GetAlertListDisplay(2).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList3Time { get { return GetAlertListDisplay(2).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList3Visible { get { return IsAlertListItemVisible(2); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList4Type { get { return GetAlertListDisplay(3).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList4Channel { get { return GetAlertListDisplay(3).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList4Time { get { return GetAlertListDisplay(3).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList4Visible { get { return IsAlertListItemVisible(3); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList5Type { get { return GetAlertListDisplay(4).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList5Channel { get { return GetAlertListDisplay(4).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList5Time { get { return GetAlertListDisplay(4).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList5Visible { get { return IsAlertListItemVisible(4); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList6Type { get { return GetAlertListDisplay(5).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList6Channel { get { return GetAlertListDisplay(5).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList6Time { get { return GetAlertListDisplay(5).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList6Visible { get { return IsAlertListItemVisible(5); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList7Type { get { return GetAlertListDisplay(6).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList7Channel { get { return GetAlertListDisplay(6).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList7Time { get { return GetAlertListDisplay(6).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList7Visible { get { return IsAlertListItemVisible(6); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList8Type { get { return GetAlertListDisplay(7).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList8Channel { get { return GetAlertListDisplay(7).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList8Time { get { return GetAlertListDisplay(7).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList8Visible { get { return IsAlertListItemVisible(7); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList9Type { get { return GetAlertListDisplay(8).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList9Channel { get { return GetAlertListDisplay(8).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList9Time { get { return GetAlertListDisplay(8).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList9Visible { get { return IsAlertListItemVisible(8); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList10Type { get { return GetAlertListDisplay(9).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList10Channel { get { return GetAlertListDisplay(9).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList10Time { get { return GetAlertListDisplay(9).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList10Visible { get { return IsAlertListItemVisible(9); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList11Type { get { return GetAlertListDisplay(10).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList11Channel { get { return GetAlertListDisplay(10).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList11Time { get { return GetAlertListDisplay(10).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList11Visible { get { return IsAlertListItemVisible(10); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList12Type { get { return GetAlertListDisplay(11).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList12Channel { get { return GetAlertListDisplay(11).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList12Time { get { return GetAlertListDisplay(11).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList12Visible { get { return IsAlertListItemVisible(11); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList13Type { get { return GetAlertListDisplay(12).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList13Channel { get { return GetAlertListDisplay(12).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList13Time { get { return GetAlertListDisplay(12).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList13Visible { get { return IsAlertListItemVisible(12); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList14Type { get { return GetAlertListDisplay(13).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList14Channel { get { return GetAlertListDisplay(13).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList14Time { get { return GetAlertListDisplay(13).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList14Visible { get { return IsAlertListItemVisible(13); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList15Type { get { return GetAlertListDisplay(14).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList15Channel { get { return GetAlertListDisplay(14).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList15Time { get { return GetAlertListDisplay(14).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList15Visible { get { return IsAlertListItemVisible(14); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList16Type { get { return GetAlertListDisplay(15).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList16Channel { get { return GetAlertListDisplay(15).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList16Time { get { return GetAlertListDisplay(15).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList16Visible { get { return IsAlertListItemVisible(15); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList17Type { get { return GetAlertListDisplay(16).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList17Channel { get { return GetAlertListDisplay(16).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList17Time { get { return GetAlertListDisplay(16).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList17Visible { get { return IsAlertListItemVisible(16); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList18Type { get { return GetAlertListDisplay(17).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList18Channel { get { return GetAlertListDisplay(17).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList18Time { get { return GetAlertListDisplay(17).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList18Visible { get { return IsAlertListItemVisible(17); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList19Type { get { return GetAlertListDisplay(18).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList19Channel { get { return GetAlertListDisplay(18).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList19Time { get { return GetAlertListDisplay(18).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList19Visible { get { return IsAlertListItemVisible(18); } }

        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList20Type { get { return GetAlertListDisplay(19).type; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList20Channel { get { return GetAlertListDisplay(19).channel; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string AlertList20Time { get { return GetAlertListDisplay(19).time; } }
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool AlertList20Visible { get { return IsAlertListItemVisible(19); } }

        /// <summary>
        /// The pager appears only above 20 alerts; exactly 20 still fits on one page.
        /// </summary>
        [EntityProperty, EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ShowAlertsPagination { get { int total = GetFilteredAlertsCount(); return total > ALERTS_PAGE_SIZE; } }

        /// <summary>
        /// Jumps to today's date on the local clock and back to page 1.
        /// </summary>
        [EntityCommand(Id = "selectAlertsDateToday")]
        public void SelectAlertsDateTodayCommand()
        {
            _selectedAlertsDate = DateTime.Today;
            _alertsListCurrentPage = 1;
            NotifyAllAlertsListProperties();
        }

        /// <summary>
        /// Yesterday is counted from today, not from the currently selected date.
        /// </summary>
        [EntityCommand(Id = "selectAlertsDateYesterday")]
        public void SelectAlertsDateYesterdayCommand()
        {
            _selectedAlertsDate = DateTime.Today.AddDays(-1);
            _alertsListCurrentPage = 1;
            NotifyAllAlertsListProperties();
        }

        /// <summary>
        /// Steps back one day from the selected date with no lower limit. Dates more than five days
        /// back hold nothing once the monitor has pruned them.
        /// </summary>
        [EntityCommand(Id = "selectAlertsDatePrevDay")]
        public void SelectAlertsDatePrevDayCommand()
        {
            _selectedAlertsDate = _selectedAlertsDate.AddDays(-1);
            _alertsListCurrentPage = 1;
            NotifyAllAlertsListProperties();
        }

        [EntityCommand(Id = "selectAlertsDateNextDay")]
        public void SelectAlertsDateNextDayCommand()
        {
            // Moving forward stops at today, so the selected date never passes DateTime.Today.
            // Every date command returns to page 1.
            if (_selectedAlertsDate.Date >= DateTime.Today)
                return;
            _selectedAlertsDate = _selectedAlertsDate.AddDays(1);
            _alertsListCurrentPage = 1;
            NotifyAllAlertsListProperties();
        }

        /// <summary>
        /// Moves only when past page 1; otherwise nothing is pushed.
        /// </summary>
        [EntityCommand(Id = "alertsListPrevPage")]
        public void AlertsListPrevPageCommand()
        {
            if (_alertsListCurrentPage > 1)
            {
                _alertsListCurrentPage--;
                NotifyAllAlertsListProperties();
            }
        }

        [EntityCommand(Id = "alertsListNextPage")]
        public void AlertsListNextPageCommand()
        {
            int total = GetFilteredAlertsCount();
            int totalPages = (int)Math.Ceiling((double)total / ALERTS_PAGE_SIZE);
            // Uses the same ceiling page count as HasNextAlertsPage. On the last page nothing
            // changes.
            if (_alertsListCurrentPage < totalPages)
            {
                _alertsListCurrentPage++;
                NotifyAllAlertsListProperties();
            }
        }

        /// <summary>
        /// Marks every stored alert on every date, not only those of the selected date.
        /// </summary>
        [EntityCommand(Id = "acknowledgeAll")]
        public void AcknowledgeAllCommand()
        {
            lock (_alertsLock)
            {
                foreach (var a in _alertHistory)
                {
                    if (!a.IsAcknowledged) a.IsAcknowledged = true;
                }
            }
            // Both groups are pushed after the lock is released, so totals, status, icon and list
            // labels show the new acknowledged state.
            NotifyAllAlertCardProperties();
            NotifyAllAlertsListProperties();
        }

        /// <summary>
        /// deviceStatus and dynamicIcon are pushed here too, because both depend on the
        /// unacknowledged count.
        /// </summary>
        private void NotifyAllAlertCardProperties()
        {
            NotifyPropertyChanged("hasAnyAlerts", new DriverEntityValue(HasAnyAlerts));
            NotifyPropertyChanged("alertSummary", new DriverEntityValue(AlertSummary));
            // All three card slots are pushed on every call, including empty ones, so stale cards
            // clear when the history shrinks.
            NotifyPropertyChanged("alert1Visible", new DriverEntityValue(Alert1Visible));
            NotifyPropertyChanged("alert1Type", new DriverEntityValue(Alert1Type));
            NotifyPropertyChanged("alert1Channel", new DriverEntityValue(Alert1Channel));
            NotifyPropertyChanged("alert1Time", new DriverEntityValue(Alert1Time));
            NotifyPropertyChanged("alert2Visible", new DriverEntityValue(Alert2Visible));
            NotifyPropertyChanged("alert2Type", new DriverEntityValue(Alert2Type));
            NotifyPropertyChanged("alert2Channel", new DriverEntityValue(Alert2Channel));
            NotifyPropertyChanged("alert2Time", new DriverEntityValue(Alert2Time));
            NotifyPropertyChanged("alert3Visible", new DriverEntityValue(Alert3Visible));
            NotifyPropertyChanged("alert3Type", new DriverEntityValue(Alert3Type));
            NotifyPropertyChanged("alert3Channel", new DriverEntityValue(Alert3Channel));
            NotifyPropertyChanged("alert3Time", new DriverEntityValue(Alert3Time));
            NotifyPropertyChanged("showMoreButton", new DriverEntityValue(ShowMoreButton));
            // Counts are sent as long, as the channel counts are.
            NotifyPropertyChanged("totalAlertCount", new DriverEntityValue((long)TotalAlertCount));
            NotifyPropertyChanged("unacknowledgedCount", new DriverEntityValue((long)UnacknowledgedCount));
            NotifyPropertyChanged("deviceStatus", new DriverEntityValue(DeviceStatus));
            NotifyPropertyChanged("dynamicIcon", new DriverEntityValue(DynamicIcon));
        }

        /// <summary>
        /// Pushes the date, the pager state and all twenty rows. Each row text read and each
        /// visibility read builds the filtered page again, so one call makes 40 sorted page builds
        /// plus 4 count scans for the pager getters.
        /// </summary>
        private void NotifyAllAlertsListProperties()
        {
            NotifyPropertyChanged("selectedAlertsDateDisplay", new DriverEntityValue(SelectedAlertsDateDisplay));
            NotifyPropertyChanged("alertsPageIndicator", new DriverEntityValue(AlertsPageIndicator));
            NotifyPropertyChanged("hasPrevAlertsPage", new DriverEntityValue(HasPrevAlertsPage));
            NotifyPropertyChanged("hasNextAlertsPage", new DriverEntityValue(HasNextAlertsPage));
            NotifyPropertyChanged("alertsListEmpty", new DriverEntityValue(AlertsListEmpty));
            NotifyPropertyChanged("showAlertsPagination", new DriverEntityValue(ShowAlertsPagination));
            for (int i = 1; i <= ALERTS_PAGE_SIZE; i++)
            {
                // The tuple is fetched once per row, so type, channel and time come from the same
                // page build.
                var item = GetAlertListDisplay(i - 1);
                NotifyPropertyChanged("alertList" + i + "Type", new DriverEntityValue(item.type));
                NotifyPropertyChanged("alertList" + i + "Channel", new DriverEntityValue(item.channel));
                NotifyPropertyChanged("alertList" + i + "Time", new DriverEntityValue(item.time));
                NotifyPropertyChanged("alertList" + i + "Visible", new DriverEntityValue(IsAlertListItemVisible(i - 1)));
            }
        }

        /// <summary>
        /// Single intake for alerts: OnNVRAlarmReceived calls it, and it is also handed to the
        /// simulator in the constructor. Null is ignored. The object is stored as given, so
        /// acknowledging later changes that same object.
        /// </summary>
        public void ProcessAlert(NVRAlertEvent alert)
        {
            if (alert == null) return;
            lock (_alertsLock)
            {
                // One entry is removed per add, so the history never holds more than
                // MAX_HISTORY_COUNT (1000) for longer than this block. The entry removed is the
                // oldest by Timestamp, not the first added. An incoming alert older than every
                // stored one is removed again straight away.
                _alertHistory.Add(alert);
                if (_alertHistory.Count > MAX_HISTORY_COUNT)
                {
                    // OrderBy is stable, so among equal Timestamps the earliest added goes first.
                    // The whole list is sorted to pick this one element.
                    var oldest = _alertHistory.OrderBy(x => x.Timestamp).First();
                    _alertHistory.Remove(oldest);
                }
            }
            // Card and list properties are pushed before the alert events are raised. A handler of
            // those events therefore reads updated counts.
            NotifyAllAlertCardProperties();
            NotifyAllAlertsListProperties();
            RaiseAlertEvents(alert);
        }

        /// <summary>
        /// Registers the configured host with the shared service, subscribes to its alarms and, on
        /// success, loads channels and starts the simulator. It returns true only when the
        /// subscription succeeds. Apply calls it, and so does the monitor on recovery.
        /// </summary>
        private bool InitializeNVRConnection()
        {
            try
            {
                // Host and password are required here; username may be empty at this point.
                if (string.IsNullOrEmpty(_host) || string.IsNullOrEmpty(_password))
                {
                    CrestronConsole.PrintLine("InitializeNVRConnection: host or password is empty");
                    return false;
                }

                // The service is created once and its handlers are attached once. Later applies
                // reuse it, so alarms are not handled twice.
                if (_nvrAlarmService == null)
                {
                    _nvrAlarmService = new NVRAlarmService();
                    _nvrAlarmService.AlarmReceived += OnNVRAlarmReceived;
                    // This handler only logs. Online is driven by the ping monitor, not by these
                    // status events.
                    _nvrAlarmService.StatusChanged += (s, e) =>
                    {
                        CrestronConsole.PrintLine("[NVRAlarmService] Device " + e.DeviceIP + " status changed: " + e.Status);
                    };
                }

                // Any existing entry for this host is removed so that AddDevice starts from a
                // fresh registration.
                if (_nvrAlarmService.ContainsDevice(_host))
                {
                    _nvrAlarmService.RemoveDevice(_host);
                }

                // The local IPv4 address is passed when one is found; otherwise null is passed.
                string localIp = GetLocalIpAddress();
                // The two calls differ only in the local address argument; null is passed when no
                // IPv4 address was found.
                var device = string.IsNullOrEmpty(localIp)
                    ? _nvrAlarmService.AddDevice(_host, _password, "MIVOVEL", null, null, _username)
                    : _nvrAlarmService.AddDevice(_host, _password, "MIVOVEL", null, localIp, _username);

                // A null device returns false before subscribing, leaving AlertsEnabled and the
                // simulator as they were.
                if (device == null)
                {
                    CrestronConsole.PrintLine("InitializeNVRConnection: AddDevice returned null");
                    return false;
                }

                bool subscribed = _nvrAlarmService.SubscribeDevice(_host);
                if (subscribed)
                {
                    CrestronConsole.PrintLine("InitializeNVRConnection: Alarm subscription succeeded");
                    AlertsEnabled = true;

                    // Channels are queried only after a successful subscription. The alertsEnabled
                    // value is pushed after the query.
                    QueryAndReportChannels();
                    // Start is called on every successful connection, including reconnects made by
                    // the monitor.
                    _devAlertSimulator.Start();

                    NotifyPropertyChanged("alertsEnabled", new DriverEntityValue(AlertsEnabled));
                    return true;
                }
                else
                {
                    CrestronConsole.PrintLine("InitializeNVRConnection: Alarm subscription failed");
                    AlertsEnabled = false;
                    NotifyPropertyChanged("alertsEnabled", new DriverEntityValue(AlertsEnabled));
                    return false;
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("InitializeNVRConnection: Exception: " + ex.Message);
                ErrorLog.Error("InitializeNVRConnection: Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handler for AlarmReceived, attached once when the service is created. It turns one
        /// alarm-start notification into an NVRAlertEvent and passes it to ProcessAlert.
        /// </summary>
        private void OnNVRAlarmReceived(object sender, NVRAlarmReceivedEventArgs e)
        {
            // Notifications without AlarmInfo are dropped before any state changes.
            if (e?.AlarmInfo == null) return;
            if (!e.AlarmInfo.IsAlarmStart) return; // 只处理报警开始，忽略停止
            // Errors while building or storing the alert are logged here and do not propagate back
            // to the code that raised AlarmReceived.
            try
            {
                var info = e.AlarmInfo;
                // Severity is AlarmLevel + 1 clamped to 1..5: level 0 gives 1, 2 gives 3, 9 gives
                // 5, and -4 gives 1. Message is "type - description" when a description exists;
                // otherwise it is the type, or "" when the type is null.
                var alert = new NVRAlertEvent
                {
                    ChannelId = info.Channel,
                    ChannelName = info.AlarmSrcName ?? string.Format("Channel {0}", info.Channel),
                    AlertType = MapAlarmTypeToNVRAlertType(info.AlarmType),
                    AlertTypeRaw = info.AlarmType,
                    Timestamp = e.AlarmTime,
                    Message = (!string.IsNullOrEmpty(info.StatusDescription) ? info.AlarmType + " - " + info.StatusDescription : info.AlarmType ?? ""),
                    Severity = Math.Max(1, Math.Min(5, info.AlarmLevel + 1)),
                    IsAcknowledged = false
                };
                // ProcessAlert, and with it every property push and event raise, runs on the
                // thread that raised AlarmReceived.
                ProcessAlert(alert);
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("OnNVRAlarmReceived: Exception: " + ex.Message);
                ErrorLog.Error("OnNVRAlarmReceived: Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The enum feeds FormatAlertLabel and the events' fallback text. The raw string is kept
        /// separately in AlertTypeRaw.
        /// </summary>
        private static NVRAlertType MapAlarmTypeToNVRAlertType(string alarmType)
        {
            if (string.IsNullOrEmpty(alarmType)) return NVRAlertType.Other;
            string t = alarmType.Trim();
            // The first match wins, so order matters: "HumanVehicle" maps to HumanDetection. Only
            // MotionAlarm is a prefix test. The others match anywhere in the string, ignoring
            // case. Null, empty or whitespace-only input gives Other.
            if (t.StartsWith("MotionAlarm", StringComparison.OrdinalIgnoreCase)) return NVRAlertType.MotionDetection;
            if (t.IndexOf("Human", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.HumanDetection;
            if (t.IndexOf("Vehicle", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.VehicleDetection;
            if (t.IndexOf("Intrusion", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.AreaIntrusion;
            if (t.IndexOf("Tripwire", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.TripwireDetection;
            if (t.IndexOf("ObjectLeft", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.ObjectLeft;
            if (t.IndexOf("ObjectMissing", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.ObjectMissing;
            if (t.IndexOf("VideoBlind", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("VideoLoss", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.VideoOcclusion;
            if (t.IndexOf("Disk", StringComparison.OrdinalIgnoreCase) >= 0) return NVRAlertType.DiskError;
            return NVRAlertType.Other;
        }

        /// <summary>
        /// Returns the first IPv4 address resolved for this machine's host name, or null when there
        /// is none or resolution throws.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            try
            {
                // Resolves this machine's own host name and takes addresses in the order the
                // resolver returns them.
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var addr in hostEntry.AddressList)
                {
                    // InterNetwork is IPv4, so IPv6 entries are skipped.
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return addr.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("GetLocalIpAddress failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// This does nothing while a live thread exists. The stop flag is reset under the same
        /// lock, before the new thread starts.
        /// </summary>
        private void StartPingMonitorThread()
        {
            lock (_pingMonitorLock)
            {
                if (_pingMonitorThread != null && _pingMonitorThread.IsAlive)
                    return;

                _stopPingMonitor = false;
                var hostToMonitor = _host;

                // The loop sleeps before each check, so the first reachability test runs 30 s
                // after start. It captures hostToMonitor, so a later change of _host does not
                // retarget this thread. A new configuration stops this thread and starts another
                // one.
                _pingMonitorThread = new Thread(() =>
                {
                    // An empty host ends the loop at once, before the first sleep.
                    while (!_stopPingMonitor && !string.IsNullOrEmpty(hostToMonitor))
                    {
                        Thread.Sleep(30000);
                        // StopPingMonitorThread waits only 2 s, but this thread may be partway
                        // through its 30 s sleep. This check lets a thread that outlived the join
                        // exit without touching any state once it wakes, even when a newer
                        // monitor has been started meanwhile and reset the flag.
                        if (_stopPingMonitor || _pingMonitorThread != Thread.CurrentThread) return;

                        // The ping waits up to 3 s, so one cycle lasts roughly 30 to 33 s, longer
                        // when a reconnect runs.
                        var pingResult = TestNetworkConnectivity(hostToMonitor);
                        // Only state changes act here. Losing reachability while Online marks the
                        // recorder offline, clears AlertsEnabled and drops the alarm subscription.
                        // Regaining it marks the recorder online and, if alerts are off, runs the
                        // full connection setup again. Repeated results in the same state do
                        // nothing.
                        if (!pingResult.Success && Online)
                        {
                            // Online is set before the notification, so DeviceStatus and
                            // DynamicIcon read the new state when they are pushed.
                            Online = false;
                            NotifyOnlineStatusProperties();
                            // Clearing the flag makes the recovery branch run a full
                            // InitializeNVRConnection once the host answers again.
                            AlertsEnabled = false;
                            NotifyPropertyChanged("alertsEnabled", new DriverEntityValue(AlertsEnabled));
                            _nvrAlarmService?.UnsubscribeDevice(hostToMonitor);
                            CrestronConsole.PrintLine("Ping monitor: NVR " + hostToMonitor + " unreachable");
                        }
                        else if (pingResult.Success && !Online)
                        {
                            Online = true;
                            NotifyOnlineStatusProperties();
                            if (!AlertsEnabled)
                            {
                                // This removes and re-adds the device, resubscribes and re-queries
                                // channels, all on the monitor thread. Online is already true at
                                // this point, so if the subscription fails again it is not retried
                                // on later reachable checks. A new attempt needs another
                                // offline-to-online change.
                                InitializeNVRConnection();
                            }
                        }

                        lock (_alertsLock)
                        {
                            // Pruning runs every cycle, whatever the reachability result. It drops
                            // alerts whose Timestamp is more than 5 days before the local clock.
                            // For a check made at noon, anything older than noon five days earlier
                            // is removed.
                            _alertHistory.RemoveAll(a => a.Timestamp < DateTime.Now.AddDays(-5));
                        }
                    }
                })
                { IsBackground = true };
                // The thread is a background thread, so it does not keep the process alive at
                // shutdown.
                _pingMonitorThread.Start();
            }
        }

        /// <summary>
        /// Called first in apply, clear and Dispose. The stop flag stays set until the next start,
        /// and a live thread gets a short join.
        /// </summary>
        private void StopPingMonitorThread()
        {
            lock (_pingMonitorLock)
            {
                // Set even when no thread is tracked, so a thread that outlived an earlier join
                // also sees the request when it wakes.
                _stopPingMonitor = true;
                if (_pingMonitorThread != null && _pingMonitorThread.IsAlive)
                {
                    try
                    {
                        // Waits up to 2 s. The field is cleared even when the wait times out, and
                        // the thread then exits at its next flag check.
                        if (!_pingMonitorThread.Join(2000))
                            CrestronConsole.PrintLine("Ping monitor thread did not stop in time");
                    }
                    catch { }
                    _pingMonitorThread = null;
                }
            }
        }

        /// <summary>
        /// Pushes only the two properties that depend on Online; the alert cards are not touched.
        /// </summary>
        private void NotifyOnlineStatusProperties()
        {
            NotifyPropertyChanged("deviceStatus", new DriverEntityValue(DeviceStatus));
            NotifyPropertyChanged("dynamicIcon", new DriverEntityValue(DynamicIcon));
        }

        /// <summary>
        /// Returns null only when every stage passes. Otherwise it returns the errors of the first
        /// stage that failed.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationWithValidation(IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                // The fields are overwritten before any check. After a failed validation they hold
                // the rejected values, and the previous device has already been removed by the
                // caller.
                _host = ExtractValue(values, "_Host_", "");
                // Read as a long so values outside the ushort range can be clamped before the
                // cast.
                var portValue = ExtractValue(values, "_Port_", 80L);
                // The port is clamped into 1..65535: 0 becomes 1, 70000 becomes 65535, and a
                // missing value gives 80. The range check below sees the clamped value.
                _port = (ushort)Math.Min(65535L, Math.Max(1L, portValue));
                // Username and password are stored as given, without trimming.
                _username = ExtractValue(values, "_Username_", "");
                _password = ExtractValue(values, "_Password_", "");

                // Only the password's length is logged.
                CrestronConsole.PrintLine(string.Format("ApplyConfigurationWithValidation: host={0}, port={1}, username={2}, passwordLen={3}",
                    _host, _port, _username, _password?.Length ?? 0));

                // Keys match the configuration item ids, so each message is attached to its field.
                var errors = new Dictionary<string, string>();

                // The host check has two outcomes, so at most one host message is kept.
                if (string.IsNullOrWhiteSpace(_host))
                    errors["_Host_"] = "IP address is required";
                else if (!IsValidIpAddress(_host))
                    errors["_Host_"] = "Invalid IP address format";

                if (_port < 1 || _port > 65535)
                    errors["_Port_"] = "Port must be between 1 and 65535";

                // A blank username is rejected here, so every apply that reaches the connection
                // step has one.
                if (string.IsNullOrWhiteSpace(_username))
                    errors["_Username_"] = "Username is required";

                if (string.IsNullOrWhiteSpace(_password))
                    errors["_Password_"] = "Password is required";

                // All four format checks run before returning, so every bad field is reported in
                // one pass.
                if (errors.Count > 0)
                {
                    CrestronConsole.PrintLine(string.Format("ApplyConfigurationWithValidation: Format validation failed, errors={0}", errors.Count));
                    return new ConfigurationItemErrors(errors, "Invalid configuration. Please check your input.");
                }

                // Network stages run only after the format checks pass, in this order: ping, TCP
                // port, login. The first failure stops the sequence. Their errors carry no field
                // key, only a general message.
                CrestronConsole.PrintLine("ApplyConfigurationWithValidation: Testing network connectivity to " + _host);
                // A failed ping returns before the port test, so the port and login stages run
                // only for hosts that answer ping.
                var pingResult = TestNetworkConnectivity(_host);
                if (!pingResult.Success)
                {
                    CrestronConsole.PrintLine("ApplyConfigurationWithValidation: Ping failed - " + pingResult.ErrorMessage);
                    return new ConfigurationItemErrors(null,
                        $"Cannot connect to {_host}");
                }

                CrestronConsole.PrintLine(string.Format("ApplyConfigurationWithValidation: Testing port {0}", _port));
                // Connects to the clamped port with a 5 s wait.
                var portResult = TestPortConnectivity(_host, _port);
                if (!portResult.Success)
                {
                    CrestronConsole.PrintLine("ApplyConfigurationWithValidation: Port test failed - " + portResult.ErrorMessage);
                    return new ConfigurationItemErrors(null,
                        $"Port {_port} is unreachable");
                }

                CrestronConsole.PrintLine("ApplyConfigurationWithValidation: Validating credentials");
                // Uses a temporary service for the login; its error text drives the message
                // mapping below.
                var authResult = ValidateCredentials(_host, _port, _username, _password);
                if (!authResult.Success)
                {
                    CrestronConsole.PrintLine("ApplyConfigurationWithValidation: Auth failed - " + authResult.ErrorMessage);
                    string displayMessage = "Invalid username or password";
                    // The recorder's error text is matched by substring in this order. Anything
                    // else keeps the default "Invalid username or password".
                    if (authResult.ErrorMessage != null)
                    {
                        if (authResult.ErrorMessage.Contains("Invalid Arguments"))
                            displayMessage = "Invalid login parameters. Please check username.";
                        else if (authResult.ErrorMessage.Contains("网络错误"))
                            displayMessage = "Network connection failed";
                        else if (authResult.ErrorMessage.Contains("Auth failed"))
                            displayMessage = "Authentication failed. Please check username and password.";
                    }
                    return new ConfigurationItemErrors(null, displayMessage);
                }

                CrestronConsole.PrintLine("ApplyConfigurationWithValidation: All validations passed");
                return null;
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("ApplyConfigurationWithValidation Exception: " + ex.GetType().Name + " - " + ex.Message);
                ErrorLog.Error("ApplyConfigurationWithValidation Exception: " + ex.Message);
                // Any exception becomes a general validation error, so the apply path stops before
                // connecting.
                return new ConfigurationItemErrors(null,
                    "Configuration validation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Any letter in the text accepts it as it is, so host names skip the dotted check and are
        /// left to the ping stage. Otherwise four dot-separated integers from 0 to 255 are needed:
        /// three parts, or a part of 256, fail.
        /// </summary>
        private bool IsValidIpAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;
            if (ip.Any(c => char.IsLetter(c))) return true;
            var parts = ip.Split('.');
            if (parts.Length != 4) return false;
            foreach (var part in parts)
            {
                if (!int.TryParse(part, out int num) || num < 0 || num > 255)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Used during apply and on every monitor cycle; a new Ping object is created and disposed
        /// for each call.
        /// </summary>
        private ValidationResult TestNetworkConnectivity(string ipAddress)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // Waits up to 3 s. A non-success reply returns its status name. Exceptions,
                    // such as an unresolvable name, are reported as a failure.
                    var reply = ping.Send(ipAddress, 3000);
                    if (reply.Status == IPStatus.Success)
                        return new ValidationResult { Success = true, PingTime = reply.RoundtripTime };
                    return new ValidationResult { Success = false, ErrorMessage = $"IP unreachable ({reply.Status})" };
                }
            }
            catch (Exception ex)
            {
                return new ValidationResult { Success = false, ErrorMessage = "Ping failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Connects with BeginConnect and a bounded wait, so an unreachable port cannot block the
        /// apply longer than 5 s.
        /// </summary>
        private ValidationResult TestPortConnectivity(string ipAddress, ushort port)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // Waits up to 5 s for the connect. If the attempt completes but EndConnect
                    // throws, that counts as refused. On timeout, disposing the client closes the
                    // pending socket.
                    var result = client.BeginConnect(ipAddress, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(5000);
                    if (success)
                    {
                        try
                        {
                            client.EndConnect(result);
                        }
                        catch
                        {
                            return new ValidationResult { Success = false, ErrorMessage = $"Port {port} refused connection" };
                        }
                        return new ValidationResult { Success = true };
                    }
                    return new ValidationResult { Success = false, ErrorMessage = $"Port {port} connection timed out" };
                }
            }
            catch (Exception)
            {
                // Exceptions outside the EndConnect step, such as one thrown by BeginConnect
                // itself, give this generic message.
                return new ValidationResult { Success = false, ErrorMessage = $"Cannot connect to port {port}" };
            }
        }

        private ValidationResult ValidateCredentials(string ipAddress, ushort port, string username, string password)
        {
            try
            {
                // A separate, short-lived service instance checks the login, so the devices and
                // subscriptions of _nvrAlarmService are not touched. A null error text falls back
                // to the default message.
                using (var tempService = new NVRAlarmService())
                {
                    // ValidateDevice reports through its return value and an out string, which may
                    // be null on failure.
                    bool success = tempService.ValidateDevice(ipAddress, password, out string error, username);
                    return new ValidationResult
                    {
                        Success = success,
                        ErrorMessage = success ? null : error ?? "Invalid username or password"
                    };
                }
            }
            catch (Exception exc)
            {
                CrestronConsole.PrintLine("ValidateCredentials exception: " + exc.GetType().Name + " - " + exc.Message);
                return new ValidationResult { Success = false, ErrorMessage = "Authentication failed: " + exc.Message };
            }
        }

        /// <summary>
        /// Stops the monitor first, then blanks the fields. hostCopy keeps the old host so it can
        /// still be unsubscribed and removed afterwards. Errors there are ignored. Alert history,
        /// channel list and per-channel events are left as they are.
        /// </summary>
        private ConfigurationItemErrors ClearConfiguration(IDictionary<string, DriverEntityValue?> values)
        {
            CrestronConsole.PrintLine("Clearing NVR configuration...");

            StopPingMonitorThread();

            var hostCopy = _host;
            _host = "";
            _port = 80;
            _username = "";
            _password = "";
            // The selection goes back to position 0, the same as a freshly created instance.
            _selectedChannelIndex = 0;

            try
            {
                if (!string.IsNullOrEmpty(hostCopy))
                {
                    _nvrAlarmService?.UnsubscribeDevice(hostCopy);
                    _nvrAlarmService?.RemoveDevice(hostCopy);
                }
            }
            catch { }

            // From the controller's view a clear always succeeds.
            return null;
        }

        /// <summary>
        /// Order: stop the monitor and the simulator, drop all subscriptions, dispose the service,
        /// then clear the field. Errors are logged and do not escape.
        /// </summary>
        public override void Dispose()
        {
            CrestronConsole.PrintLine("NVR Event Manager driver is shutting down...");

            StopPingMonitorThread();
            // The simulator is created in the constructor, so it is present here.
            _devAlertSimulator.Stop();

            try
            {
                // Unsubscribes every device the service still holds, not only _host.
                _nvrAlarmService?.UnsubscribeAllDevices();
                _nvrAlarmService?.Dispose();
                // Cleared so later command calls see null and return without sending.
                _nvrAlarmService = null;
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("Dispose exception: " + ex.Message);
            }

            CrestronConsole.PrintLine("NVR Event Manager driver has been shut down");
        }
    }
}
