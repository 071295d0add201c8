/*
 * Decides whether a plugin-driven trigger is active by reading the latest saved event for its
 * plugin from a MessageStorage and testing that event's operation, state, count and size against
 * configured bounds. IsActiveCore calls CheckActiveState, which either checks the loaded event
 * through CheckTypeOpStateSize or, after repeated failed loads, uses CheckEventHistory with the
 * count that ProcessEvent gathers. The flags _isActive and _found hold the outcome until ResetCore
 * clears them, and ProcessEvent does that for each event from the configured plugin. GetExtraInfo
 * and GetPlaceholderText then expose the saved JSON or the recorded count and size.
 */
using System;
using System.Collections.Generic;
using GSClient;
using BellaRio.AppEvents;
using Util;

namespace Notifications
{
    internal sealed class PluginEventTrigger : TriggerBase
    {
        /// <summary>
        /// ProgressRatio divides by this, so a state count of 50 or more reads as full progress.
        /// </summary>
        private const Int32 MaxCleaningStateCount = 50;

        private
        MessageStorage<AppEvent>
        _appEventStorage;
        private
        Boolean
        _isActive;
        /// <summary>
        /// Set once a decision is reached for the loaded state, so CheckActiveState returns false
        /// at once instead of loading again until ResetCore clears it.
        /// </summary>
        private
        Boolean
        _found;
        private
        Int32
        _stateCount;
        private
        Int64
        _stateSize;
        private
        String
        _state;
        private
        String
        _scanState;
        /// <summary>
        /// ProcessEvent increments this and ResetCore leaves it alone, so it keeps growing across
        /// resets.
        /// </summary>
        private
        Int32
        _operationEventCount;
        /// <summary>
        /// Counts failed TryLoad calls made before any load has succeeded; enough failures allow
        /// the history check.
        /// </summary>
        private
        Int32
        _failedLoadCount;
        /// <summary>
        /// Once a load succeeds, later failed loads no longer count toward the history check.
        /// </summary>
        private
        Boolean
        _haveLoaded;

        public
        PluginEventTrigger(String name,
                           IEnumerable<Condition> conditions,
                           AppEventReceiver appEventListener,
                           MessageStorage<AppEvent> appEventStorage)
            : base(name, conditions, appEventListener)
        {
            // The storage is required; Check.ArgumentNotNull rejects null here.
            _appEventStorage = Check.ArgumentNotNull(appEventStorage, StringPool.ReadPooledString(25714));

            // These defaults leave the upper bounds open, so only MinSize and MinCount limit a
            // match until they are set.
            MaxSize = long.MaxValue;
            MaxCount = int.MaxValue;
            // Any value other than 0 makes CheckEventHistory return false, so -1 leaves the
            // history check off.
            MaxEventCount = -1;
        }

        public override
        String
        ClassName()                                                         { return StringPool.ReadPooledString(25230); }
        public
        String
        Plugin                { get; set; }
        public
        String
        Operation             { get; set; }
        public
        Int64
        MinSize               { get; set; }
        public
        Int64
        MaxSize               { get; set; }

        public
        Int32
        MinCount              { get; set; }
        public
        Int32
        MaxCount              { get; set; }

        public
        Int32
        MaxEventCount         { get; set; }




        public override
        void
        ToCSV(ref String s)
        {
            base.ToCSV(ref s);

            // Plugin and Operation are left out when null, but the numeric bounds are always
            // written, even at their defaults.
            if (Plugin != null) s += StringPool.ReadPooledString(28463)      + Plugin;
            if (Operation != null) s += StringPool.ReadPooledString(28480) + Operation;
            s += StringPool.ReadPooledString(28503)                          + MinSize;
            s += StringPool.ReadPooledString(28522)                          + MaxSize;
            s += StringPool.ReadPooledString(28541)                          + MinCount;
            s += StringPool.ReadPooledString(28562)                          + MaxCount;
            s += StringPool.ReadPooledString(29819)                          + MaxEventCount;
        }
        public override
        String
        GetPlaceholderText(String placeholder)
        {
            // The size is formatted by the unit converter, the count is written as a plain
            // integer, and other placeholders go to the base class.
            if (placeholder == StringPool.ReadPooledString(27260))
                return Util.MeasurementUnitConverter.ConvertSizeToString(_stateSize);
            if (placeholder == StringPool.ReadPooledString(27239))
                return _stateCount.ToString();
            return base.GetPlaceholderText(placeholder);
        }

        protected override
        Boolean
        IsActiveCore()
        {
            // A cached true skips the storage lookup completely.
            return _isActive
                || CheckActiveState(_appEventStorage);
        }

        protected override
        void
        ResetCore()
        {
            _isActive   = false;
            _stateCount = 0;
            _stateSize  = 0;
            _found      = false;
        }
        protected override
        Boolean
        ProcessEvent(AppEvent appEvent)
        {
            PluginActorInfo actor = appEvent.Actor as PluginActorInfo;
            // Events from non-plugin actors, or from any plugin other than Plugin, are ignored and
            // change nothing.
            if (actor == null || actor.Type != ActorType.Plugin)
                return false;
            if (actor.Plugin != Plugin)
                return false;

            // This is a direct cast, so an action of another type throws instead of becoming null.
            PluginActionInfo action = (PluginActionInfo)appEvent.Action;
            if (action != null)
            {
                // Counts the events whose operation equals this trigger's Operation;
                // CheckEventHistory reads the count when no saved result was loaded.
                if (action.Operation == Operation)
                    _operationEventCount++;
            }

            if (MainApplication.LogLevel > 0)
                Util.IO.Log.Info(StringPool.ReadPooledString(29850),
                    Name, Plugin, Operation, action?.Operation);

            // Clearing the flags here makes the next IsActiveCore load the stored event again. The
            // method always returns false, so the event never activates the trigger on its own.
            ResetCore();
            return false;
        }
        private
        Boolean
        CheckActiveState(MessageStorage<AppEvent> appEventStorage)
        {
            if (appEventStorage == null)
                return false;

            if (_isActive)
                return true;
            if (_found)
                return false; 

            Boolean checkEventHistory = false;
            AppEvent persistedEvent;
            Boolean ok;
            // On a failed load, false is returned unless the history check is enabled.
            if (!appEventStorage.TryLoad(Plugin, out persistedEvent, out ok))
            {
                if (!_haveLoaded) {
                    // Because of the post-increment, the first four failures see 0 to 3. Only the
                    // fifth failure before any success, with Operation equal to the pooled name,
                    // turns the history check on.
                    if (_failedLoadCount++ > 3) {
                        if (Operation == StringPool.ReadPooledString(30150))
                        {
                            checkEventHistory = true;
                        }
                    }
                }
                if (!checkEventHistory) { return false; }
            }
            else
            {
                _haveLoaded = true;
                Boolean isOk;

                // The JSON saved for the loaded operation goes into _state or _scanState,
                // depending on the operation, for GetExtraInfo to use later.
                PluginActionInfo action = persistedEvent.Action as PluginActionInfo;
                if (action != null) {
                    if (action.Operation == StringPool.ReadPooledString(30150))
                    {
                        _state = appEventStorage.TryLoadJson(Plugin, action.Operation, out isOk);
                    }
                    else if (action.Operation == StringPool.ReadPooledString(30159))
                    {
                        _scanState = appEventStorage.TryLoadJson(Plugin, action.Operation, out isOk);
                    }
                }
            }

            Boolean match;
            if (checkEventHistory)
            {
                match = CheckEventHistory();
            }
            else
            {
                // The event must carry both plugin action and plugin result info, or nothing is
                // decided and _found stays unset.
                PluginActionInfo pAction = persistedEvent.Action as PluginActionInfo;
                PluginResultInfo pResult = persistedEvent.Result as PluginResultInfo;
                if (pAction == null || pResult == null)
                    return false;

                if (MainApplication.LogLevel > 0)
                {
                    Util.IO.Log.Info(string.Format(StringPool.ReadPooledString(30170),
                        Name, Plugin, Operation, appEventStorage.DebugInfo()));
                    Util.IO.Log.Info(string.Format(StringPool.ReadPooledString(30334),
                        Name, pAction.DumpInfo(), pResult.DumpInfo()));
                }

                match = CheckTypeOpStateSize(pAction, pResult);
            }

            // The idle timer is restarted only on a positive match.
            if (match)
                RestartIdleTimer();
            return match;
        }

        private
        Boolean
        CheckEventHistory()
        {
            // The history check decides only when MaxEventCount is 0. It is active if no matching
            // operation events were counted; otherwise it is inactive. Either way _found is set.
            if (MaxEventCount == 0)
            {
                if (_operationEventCount == 0)
                {
                    if (MainApplication.LogLevel > 0)
                        Util.IO.Log.Info(
                            StringPool.ReadPooledString(30764),
                            Name, Plugin, Operation, _operationEventCount);

                    _isActive = true;
                    _found = true;
                    return true;
                }

                if (MainApplication.LogLevel > 0)
                    Util.IO.Log.Info(StringPool.ReadPooledString(30494),
                        Name, Plugin, Operation, _operationEventCount);

                _isActive = false;
                _found = true;
                return false;
            }
            return false;
        }

        public
        Double
        ProgressRatio
        {
            get
            {
                // For example, a count of 20 gives 20 / 50 = 0.4, and 75 is capped at 1.
                if (_stateCount >= MaxCleaningStateCount)
                    return 1;

                return _stateCount / (Double)MaxCleaningStateCount;
            }
        }

        public override
        String
        GetExtraInfo(out Boolean wasContextJson, ExtraInfo jsonBuilder)
        {
            wasContextJson = false;

            // With no event JSON there is nothing to build, so null is returned and wasContextJson
            // stays false.
            if (String.IsNullOrWhiteSpace(JsonAppEvent))
            {
                Util.IO.Log.Error(StringPool.ReadPooledString(31020));
                return null;
            }

            String json = null;

            if (Operation == StringPool.ReadPooledString(30150))
            {
                json = _state;
                // When no JSON was saved for this operation, a fixed summary is used, but only if
                // the builder asks for a plugin summary. Otherwise json stays null or empty and
                // the progress fallback below is used.
                if (String.IsNullOrEmpty(json) && jsonBuilder.WantPluginSummary)
                    json = StringPool.ReadPooledString(31095);
            }
            else if (Operation == StringPool.ReadPooledString(30159))
            {
                json = _scanState;
                if (String.IsNullOrEmpty(json) && jsonBuilder.WantPluginSummary)
                    json = StringPool.ReadPooledString(31637);
            }
            else
            {
                Util.IO.Log.Error(string.Format(StringPool.ReadPooledString(32223), Operation));
            }

            // Saved or summary JSON is returned as the event parameter and marks wasContextJson
            // true.
            if (!String.IsNullOrEmpty(json))
            {
                wasContextJson = true;
                return IdleCondition.BuildEventParam(EventKey, json);
            }

            Util.IO.Log.Error(string.Format(StringPool.ReadPooledString(32302), Operation));
            // Invariant culture keeps the decimal point fixed, so 0.4 never becomes "0,4" under
            // other locales.
            var progress = ProgressRatio;
            var progressStr = progress.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A pooled template has four tokens replaced: the state count, the progress ratio and
            // two tokens emptied.
            json = StringPool.ReadPooledString(32460)
                .Replace(StringPool.ReadPooledString(32608),        _stateCount.ToString())
                .Replace(StringPool.ReadPooledString(32633),     progressStr)
                .Replace(StringPool.ReadPooledString(32670),        String.Empty)
                .Replace(StringPool.ReadPooledString(32673),    String.Empty)
                ;
            if (MainApplication.LogLevel > 0)
                Util.IO.Log.Info(StringPool.ReadPooledString(32676), json);

            return IdleCondition.BuildEventParam(EventKey, json);
        }

        private
        Boolean
        CheckTypeOpStateSize(PluginActionInfo actionInfo, PluginResultInfo resultInfo)
        {
            // The event is rejected if its operation differs from Operation, its State is not the
            // pooled value, or its PrevState equals the other pooled value.
            if (actionInfo.Operation != Operation
                || actionInfo.State != StringPool.ReadPooledString(28694)
                || actionInfo.PrevState == StringPool.ReadPooledString(28711))
            {
                if (MainApplication.LogLevel > 0)
                    Util.IO.Log.Info(
                    StringPool.ReadPooledString(33419),
                    Name, Plugin, Operation,
                    actionInfo.Operation, actionInfo.State, actionInfo.PrevState);
            }
            else
            {
                Int32 count = resultInfo.Count;
                Int64 size  = resultInfo.Size;
                // All bounds are inclusive. For example, with MinSize 1000 and the default
                // MaxSize, a size of 1000 matches, while 999 fails even if the count is in range.
                if (size >= MinSize && size <= MaxSize && count >= MinCount && count <= MaxCount)
                {
                    if (MainApplication.LogLevel > 0)
                        Util.IO.Log.Info(StringPool.ReadPooledString(32719),
                            Name, Plugin, Operation,
                            MinSize, MaxSize,
                            MinCount, MaxCount,
                            count, size);

                    _isActive   = true;
                    _stateSize  = size;
                    _stateCount = count;
                    _found = true;
                    return true;
                }
                if (MainApplication.LogLevel > 0)
                    Util.IO.Log.Info(StringPool.ReadPooledString(33061),
                        Name, Plugin, Operation,
                        MinSize, MaxSize,
                        MinCount, MaxCount,
                        count, size);
            }
            // A rejection still sets _found, so the trigger stays inactive without loading again
            // until ResetCore runs.
            _found = true;
            return false;
        }
    }
}
