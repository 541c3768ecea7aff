/*
 * Fronts a set of USB-attached clusters so callers can read device state without waiting on
 * hardware. A background thread polls the cluster list every Interval milliseconds, keeps one
 * CDevice per serial and wakes each one. Every CDevice runs its own thread that initialises its
 * units and refreshes their status, name info and point buffers into CTelvoMex records. That
 * thread also sends pending Start requests and then drains a queue of actions. Read methods answer
 * from those cached records, while most commands are wrapped in closures queued with Action and
 * run on the owning device's thread at its next pass.
 */
using System.Threading;
using UnityEngine;
using System.Linq;
using System;
using System.Collections.Generic;

namespace TelvoMex
{
    public class TelvoMexMultiThread : TelvoMexMobile
    {
        /// <summary>
        /// Guards _devices and _serials between the poll thread and the cached readers such as
        /// Enumerate, GetDeviceInfo and GetDeviceStatus.
        /// </summary>
        readonly object _lockData = new object();

        /// <summary>
        /// Set by Clear; once it is set, the poll loop's WaitOne(Interval) returns true and the
        /// loop ends.
        /// </summary>
        readonly ManualResetEvent _eDestroy = new ManualResetEvent(false);
        /// <summary>
        /// Signalled by the poll thread just before it exits, so a caller can wait for it after
        /// Clear.
        /// </summary>
        public AutoResetEvent _eDone = new AutoResetEvent(false);

        /// <summary>
        /// One CDevice per serial seen so far; entries stay after a serial disappears, only Clear
        /// empties the map, and a serial that comes back reuses its old CDevice.
        /// </summary>
        readonly Dictionary<string, CDevice> _devices = new Dictionary<string, CDevice>();

        /// <summary>
        /// Serial list from the previous poll, compared with the fresh one to find newly attached
        /// clusters.
        /// </summary>
        string[] _serials = new string[0];

        Thread _thread;

        StatusMode _defaultStatusMode;

        public TelvoMexMultiThread()
        {
            base.Transacter = new TransacterHidapi();
            // Poll period in milliseconds, used as the wait between passes of the loop below.
            Interval = 1000;
            _thread = new Thread(() =>
            {
                do
                {
                    // The whole pass runs under the lock so readers see _serials and _devices
                    // change together.
                    lock (_lockData)
                    {
                        HashSet<string> currentSerial = new HashSet<string>();
                        foreach (var serial in _serials)
                            currentSerial.Add(serial);

                        // Calls the base implementation directly because the override below only
                        // returns the cached _serials.
                        base.GetClusters(out _serials);

                        HashSet<string> newSerial = new HashSet<string>();
                        foreach (var serial in _serials)
                            newSerial.Add(serial);

                        // Only serials absent from the last pass are handled: previous {A} and now
                        // {A, B} gives B. A returning serial keeps its CDevice but gets an empty
                        // Devices array, which makes its thread call Init again on the next wake.
                        foreach (var serial in newSerial.Except(currentSerial).ToList())
                        {
                            // The two excluded literal values are skipped here and in the wake
                            // loop below.
                            if(serial != "" && serial != "\0")
                            { 
                                _devices.TryGetValue( serial, out CDevice device);
                                if( device == null)
                                {
                                    _devices[ serial] = new CDevice(){ Serial = serial, DefaultStatusMode = DefaultStatusMode};
                                }
                                else
                                {
                                    device.Devices = new SDevice[0];
                                }
                            }
                        }

                        // Every present cluster is woken each pass, so each CDevice refreshes
                        // about once per Interval.
                        foreach( var serial in _serials)
                        { 
                            if(serial != "" && serial != "\0")
                            { 
                                var device = _devices[ serial];
                                device?._eWake.Set();
                            }
                        }
                    }

                } while (!_eDestroy.WaitOne(Interval));

                _eDone.Set();
            });

            // Started from the constructor, so polling begins as soon as the object is built.
            _thread.Start();
        }

        public int Interval { get; set; }

        ITransacter _transacter = new TransacterHidapi();
        public override ITransacter Transacter
        {
            get => _transacter;
            // Switching the transacter shuts the old one down with Exit before the new one is
            // initialised with Init.
            set
            {
                _transacter?.Exit();
                _transacter = value;
                _transacter?.Init();
            }
        }


        /// <summary>
        /// Clears each device, which stops its worker thread, then empties the map and ends the
        /// poll loop.
        /// </summary>
        public override void Clear()
        {
            lock (_lockData)
            {
                using (var e = _devices.GetEnumerator())
                    while (e.MoveNext())
                        e.Current.Value.Clear();

                _devices.Clear();
            }

            _eDestroy.Set();
            _thread.Abort();
        }

        /// <summary>
        /// Returns the serial list cached by the last poll instead of querying hardware; the same
        /// array instance is handed out.
        /// </summary>
        public override int GetClusters(out string[] serials)
        {
            lock (_lockData)
            {
                serials = _serials;
                return _serials.Length;
            }
        }

        /// <summary>
        /// Answers from the device's cached Devices array: an unknown serial gives Error with an
        /// empty array, and a device still initialising gives Success with zero records.
        /// </summary>
        public override Result Enumerate(SAddress adr, out SDevice[] Records, out int cnt)
        {
            lock (_lockData)
            {
                _devices.TryGetValue(adr.sSerial, out CDevice cDevice);
                if (cDevice == null)
                {
                    Records = new SDevice[0];
                    cnt = 0;
                    return Result.Error;
                }

                Records = cDevice.Devices;
                cnt = Records.Length;
                return Result.Success;
            }
        }

        public override Result GetDeviceInfo(SAddress adr, out SDeviceInfo di)
        {
            lock (_lockData)
            {
                _devices.TryGetValue(adr.sSerial, out CDevice cDevice);
                // Bounds check against the cached unit list: an address equal to or past the count
                // gives Error with a default struct.
                if (cDevice == null || cDevice.TelvoMexs.Count <= adr.nAddress)
                {
                    di = default(SDeviceInfo);
                    return Result.Error;
                }

                di = cDevice.TelvoMexs[(int)adr.nAddress].DeviceInfo;
                return Result.Success;
            }
        }

        public override StatusMode DefaultStatusMode
        {
            get => _defaultStatusMode;
            // Stores the mode and pushes it to every existing device; devices created later pick
            // it up in the poll loop.
            set
            {
                _defaultStatusMode = value;
                lock (_lockData)
                {
                    using (var e = _devices.GetEnumerator())
                        while (e.MoveNext())
                            e.Current.Value.DefaultStatusMode = value;
                }
            }
        }

        public override Result GetDeviceStatus(SAddress adr, out SDeviceStatus ds)
        {
            lock (_lockData)
            {
                _devices.TryGetValue(adr.sSerial, out CDevice cDevice);
                if (cDevice == null || cDevice.TelvoMexs.Count <= adr.nAddress)
                {
                    ds = default(SDeviceStatus);
                    return Result.Error;
                }

                ds = cDevice.TelvoMexs[(int)adr.nAddress].DeviceStatus;
                return Result.Success;
            }
        }

        /// <summary>
        /// Fills cnt entries from the cached statuses, starting with the first unit in the list.
        /// </summary>
        public override Result GetDeviceStatus(SAddress adr, int cnt, out SDeviceStatus[] ads)
        {
            lock (_lockData)
            {
                _devices.TryGetValue(adr.sSerial, out CDevice cDevice);
                if (cDevice == null || cDevice.TelvoMexs.Count <= adr.nAddress)
                {
                    ads = new SDeviceStatus[] { };
                    return Result.Error;
                }

                ads = new SDeviceStatus[cnt];
                for (int i = 0; i < cnt; i++)
                    ads[i] = cDevice.TelvoMexs[i].DeviceStatus;

                return Result.Success;
            }
        }

        /// <summary>
        /// Queues the display change on the device thread; an unknown serial is skipped.
        /// </summary>
        public override SDD_Result SetDisplayedData(SAddress adr, DisplayType dt, byte nPingTime, ushort nLineNumber = 0, byte nVolume = 0, byte nDuration = 0)
        {
            if (_devices.ContainsKey(adr.sSerial))
            {
                var dev = _devices[adr.sSerial];
                dev.Action(() => dev.SetDisplayedData(adr, dt, nPingTime, nLineNumber, nVolume, nDuration));
            }

            return SDD_Result.Success;
        }

        /// <summary>
        /// Like the other command wrappers below, the call is queued with Action and runs on the
        /// device's thread after its next status update; the returned result does not wait for it,
        /// and the _devices indexer throws KeyNotFoundException for an unknown serial.
        /// </summary>
        public override E_Result ResetErrors(SAddress adr)
        {
            CDevice dev = _devices[adr.sSerial];
            dev.Action(() => dev.ResetErrors(adr));
            return E_Result.Success;
        }


        public override Result SetErrorCounter(SAddress adr, int counter = 0)
        {
            CDevice dev = _devices[adr.sSerial];
            dev.Action(() => dev.SetErrorCounter(adr, counter));
            return Result.Success;
        }

        public override Result GetErrors(SAddress adr, int cnt, out SError[] errors, out int cntReaded)
        {
            CDevice dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetErrors(adr, cnt, out SError[] errs, out int cntR));
            errors = new SError[0];
            cntReaded = 0;
            return Result.Success;
        }

        public override SAS_Result SetAssayStatus(SAddress adr, AssayStatus stat)
        {
            CDevice dev = _devices[adr.sSerial];
            dev.Action(() => dev.SetAssayStatus(adr, stat));
            return SAS_Result.Success;
        }


        /// <summary>
        /// Not queued: CDevice.Start only records the request and wakes the thread, which sends the
        /// hardware Start on its next pass.
        /// </summary>
        public override S_Result Start(SAddress adr, int secTime, int temperature)
        {
            var cDevice = _devices[adr.sSerial];
            cDevice.Start(adr, secTime, temperature);               
            return S_Result.Success;
        }

        public override S_Result Stop(SAddress adr)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.Stop(adr));
            return S_Result.Success;
        }



        public override GP_Result SetPointCounter(SAddress adr, int row, int counter)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.SetPointCounter(adr, row, counter));
            return GP_Result.Success;
        }

        /// <summary>
        /// Serves points from the buffer the device thread builds up. Array.Copy treats both 2D
        /// arrays as row-major flat arrays, so row r starts at r * columns. With 15 cached rows of
        /// 4 columns, from = 10 and cnt = 8, cntPoints becomes 5 and 20 values are copied starting
        /// at element 40.
        /// </summary>
        public override GP_Result GetPoints(SAddress adr, int row, int from, int cnt, out ushort[,] points, out int cntPoints)
        {
            ushort[,] cached = _devices[adr.sSerial].TelvoMexs[(int)adr.nAddress].points;
            // Null means nothing is cached yet, for example right after Start cleared the buffer.
            if (cached == null)
            {
                points = new ushort[0, 0];
                cntPoints = 0;
                return GP_Result.Success;
            }

            int rows = cached.GetLength(0);
            int columns = cached.GetLength(1);

            cntPoints = cnt;
            if (cntPoints > rows - from)
                cntPoints = rows - from;

            points = new ushort[cntPoints, columns];
            Array.Copy(cached, from * columns, points, 0, cntPoints * columns);
            return GP_Result.Success;
        }

        public override GP_Result GetPointsRemains(SAddress adr, int row, int cnt, out ushort[,] points, out int cntPoints)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetPointsRemains(adr, row, cnt, out ushort[,] points0, out int cntPoints0));
            points = new ushort[0, 0];
            cntPoints = 0;
            return GP_Result.Success;
        }


        public override GAI_Result GetAssayInfo(SAddress adr, int from, int cnt, out byte[] bytesOut, out int cntReaded)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetAssayInfo(adr, from, cnt, out byte[] bytesOut0, out int cntReaded0));
            bytesOut = new byte[0];
            cntReaded = 0;
            return GAI_Result.Success;
        }

        public override GAI_Result GetAssayInfo(SAddress adr, out string sResult, out string sSampleId)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetAssayInfo(adr, out string sResult0, out string sSampleId0));
            sResult = "";
            sSampleId = "";
            return GAI_Result.Success;
        }


        /// <summary>
        /// Runs directly on the caller's thread through the base implementation instead of being
        /// queued.
        /// </summary>
        public override WA_Result WriteAssay(SAddress adr, int from, int cnt, byte[] bytes, out int cntWritted)
        {
            int cntW = 0;
            var dev = _devices[adr.sSerial];
            WA_Result result = base.WriteAssay(adr, from, cnt, bytes, out cntW);

            cntWritted = cntW;
            return result;
        }

        public override WA_Result WriteAssay(SAddress adr, SAssayInfo ai)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.WriteAssay(adr, ai));
            return WA_Result.Success;
        }

        public override Result GetInclination(SAddress adr, out SInclination incl)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetInclination(adr, out SInclination incl0));
            incl = default(SInclination);
            return Result.Success;
        }

        public override Result GetPowerInfo(SAddress adr, out SPowerInfo pi)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetPowerInfo(adr, out SPowerInfo pi0));
            pi = default(SPowerInfo);
            return Result.Success;
        }

        public override H_Result GetHeaterData(SAddress adr, out SHeaterChannelData hcd, byte nChannel)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetHeaterData(adr, out SHeaterChannelData hcd0, nChannel));
            hcd = default(SHeaterChannelData);
            return H_Result.Success;
        }


        public override H_Result GetHeaterParam(SAddress adr, out SHeaterChannelParam hcp, byte nChannel)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetHeaterParam(adr, out SHeaterChannelParam hcp0, nChannel));
            hcp = default(SHeaterChannelParam);
            return H_Result.Success;
        }

        public override H_Result SetHeaterParam(SAddress adr, SHeaterChannelParam hcp, byte nChannel)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.SetHeaterParam(adr, hcp, nChannel));
            return H_Result.Success;
        }


        public override Result GetRawDetectorData(SAddress adr, out int iVal1, out int iVal2, out int iVal3, out int iVal4)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetRawDetectorData(adr, out int iVal1_, out int iVal2_, out int iVal3_, out int iVal4_));
            iVal1 = 0;
            iVal2 = 0;
            iVal3 = 0;
            iVal4 = 0;
            return Result.Success;
        }


        public override DC_Result DetectorControl(SAddress adr, byte nType, bool bLedState)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.DetectorControl(adr, nType, bLedState));
            return DC_Result.Success;
        }

        public override H_Result HeatControl(SAddress adr, byte nChannel, ChannelControl control, short iTemp, ushort nPwm = 0)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.HeatControl(adr, nChannel, control, iTemp, nPwm));
            return H_Result.Success;
        }

        public override Result GetNvmInfo(SAddress adr, NvmType type, int from, int cnt, out byte[] bytesOut, out int cntReaded)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.GetNvmInfo(adr, type, from, cnt, out byte[] bytesOut0, out int cntReaded0));
            bytesOut = new byte[0];
            cntReaded = 0;
            return Result.Success;
        }

        /// <summary>
        /// Returns the DeviceName info the device thread cached at Init or after a write countdown.
        /// </summary>
        public override Result GetNvmInfo(SAddress adr, NvmType type, out SNvmInfo nvmInfo)
        {
            lock (_lockData)
            {
                _devices.TryGetValue(adr.sSerial, out CDevice cDevice);
                if (cDevice == null || cDevice.TelvoMexs.Count <= adr.nAddress)
                {
                    nvmInfo = new SNvmInfo();

                    return Result.Error;
                }

                nvmInfo = cDevice.TelvoMexs[(int)adr.nAddress].nvmInfo;

                return Result.Success;
            }
        }

        public override Result WriteNvm(SAddress adr, NvmType type, int from, int cnt, byte[] bytes, out int cntWritted)
        {
            var dev = _devices[adr.sSerial];
            dev.Action(() => dev.WriteNvm(adr, type, from, cnt, bytes, out int cntWritted0));
            cntWritted = 0;
            return Result.Success;
        }

        public override Result WriteNvm(SAddress adr, NvmType type, SNvmInfo nvmInfo)
        {
            // After a successful write, nvmTime is set to 900. The device thread counts it down by
            // elapsed milliseconds and re-reads the DeviceName info once it drops below zero, so
            // the cached copy catches up with the write.
            var nvm = base.WriteNvm(adr, type, nvmInfo);

            if( nvm == Result.Success)
            { 
                var dev = _devices[ adr.sSerial];
                if( dev != null)
                    dev.TelvoMexs[ (int) adr.nAddress].nvmTime = 900;
            }

            return nvm;
        }

        public override Result Confirm(SAddress adr, ConfirmType ct, out short reason)
        {
            return base.Confirm(adr, ct, out reason);
        }

        /// <summary>
        /// Per-unit cache owned by a CDevice and written by its thread: identity, last status,
        /// pending start request, accumulated points and the name-info refresh countdown.
        /// </summary>
        private class CTelvoMex
        {
            public SAddress Address;
            public SDeviceInfo DeviceInfo;
            public SDeviceStatus DeviceStatus;

            public S_Result startRes;
            /// <summary>
            /// -1 means no Start is pending; any other value is a request that the device thread
            /// sends and then resets to -1.
            /// </summary>
            public int startSecTime = -1;
            /// <summary>
            /// Temperature sent with the pending Start; each Start call replaces it.
            /// </summary>
            public int temperature = 6500;

            /// <summary>
            /// Rows of points read so far, appended to by Update; null when nothing is cached.
            /// </summary>
            public ushort[,] points;

            public SNvmInfo nvmInfo;
            /// <summary>
            /// Milliseconds until nvmInfo is re-read; 0 means no refresh is pending.
            /// </summary>
            public int nvmTime;
        }

        /// <summary>
        /// One cluster: a TelvoMexMobile with its own transacter and worker thread, woken by the
        /// poller, by Start or by queued actions.
        /// </summary>
        private class CDevice : TelvoMexMobile
        {
            readonly AutoResetEvent _eDestroy = new AutoResetEvent(false);
            /// <summary>
            /// Being an AutoResetEvent, several sets before the worker waits collapse into a single
            /// pass.
            /// </summary>
            public AutoResetEvent _eWake = new AutoResetEvent(false);
            /// <summary>
            /// Set at the end of each pass and when the worker exits.
            /// </summary>
            public AutoResetEvent _eDone = new AutoResetEvent(false);

            public object _lockActions = new object();
            /// <summary>
            /// Commands queued by the outer wrappers and drained on the worker thread under
            /// _lockActions.
            /// </summary>
            public Queue<Action> _actions = new Queue<Action>();

            Thread _thread;

            public string Serial;

            /// <summary>
            /// Time of the previous pass, used to work out how far to count nvmTime down.
            /// </summary>
            DateTimeOffset _dateTimeOffset = DateTimeOffset.Now;

            object _lockData = new object();
            readonly List<CTelvoMex> _telvoMexs = new List<CTelvoMex>();

            /// <summary>
            /// Unit list from the last complete Init; empty means the worker must initialise before
            /// updating.
            /// </summary>
            public SDevice[] Devices = new SDevice[0];

            /// <summary>
            /// Counts consecutive Array-mode passes in which every unit reports status 0.
            /// </summary>
            int _iWatchDogAllInit;

            public CDevice()
            {
                base.Transacter = new TransacterHidapi();
                _thread = new Thread(() =>
                {
                    // Destroy is index 0, so WaitAny reports it first when both events are set and
                    // the worker exits without running another pass.
                    AutoResetEvent[] events = new AutoResetEvent[] { _eDestroy, _eWake };
                    while (true)
                    {
                        if (WaitHandle.WaitAny(events) == 0)
                        {
                            _eDone.Set();
                            return;
                        }

                        // Time since the previous pass; with the default 1000 ms poll it is about
                        // one second.
                        DateTimeOffset now = DateTimeOffset.Now;
                        TimeSpan elapsed = now - _dateTimeOffset;
                        _dateTimeOffset = now;

                        if (Devices.Length == 0)
                            lock (_lockData) Init();

                        // Update returns false when the cluster changed or the all-init watchdog
                        // trips. The worker then sleeps a second and re-enumerates until an update
                        // succeeds, and this device's queue waits meanwhile.
                        while (!Update())
                        {
                            Thread.Sleep(1000);
                            lock (_lockData) Init();
                        }

                        // Runs after a successful Update, so pending starts go out to the unit
                        // list that was just refreshed.
                        foreach (var telvoMex in _telvoMexs)
                        {
                            if (telvoMex.startSecTime != -1)
                            {
                                telvoMex.startRes = base.Start(telvoMex.Address, telvoMex.startSecTime, telvoMex.temperature);
                                telvoMex.startSecTime = -1;
                            }

                            if (telvoMex.nvmTime != 0)
                                telvoMex.nvmTime -= (int)(elapsed.TotalSeconds * 1000);
                        }

                        // Queued commands run last, after status and points are current; holding
                        // _lockActions makes concurrent Action calls wait until the queue is
                        // drained.
                        lock (_lockActions)
                        {
                            while (_actions.Count > 0)
                                _actions.Dequeue().Invoke();
                        }

                        _eDone.Set();
                    }
                });

                _thread.Start();
            }

            /// <summary>
            /// Signals the worker to exit and waits for its final done signal.
            /// </summary>
            ~CDevice()
            {
                _eDestroy.Set();
                _eDone.WaitOne();
            }

            /// <summary>
            /// Plain auto-property here, so the mode is only stored for Update to read.
            /// </summary>
            public override StatusMode DefaultStatusMode { get; set; }

            /// <summary>
            /// Enqueue, then wake: the action runs on the next worker pass, after that pass's
            /// status update.
            /// </summary>
            public void Action(Action action)
            {
                lock (_lockActions)
                {
                    _actions.Enqueue(action);
                }

                _eWake.Set();
            }

            /// <summary>
            /// Only records the request; clearing points makes the next Update rebuild the buffer
            /// from point 0.
            /// </summary>
            public override S_Result Start(SAddress adr, int secTime, int temperature)
            {
                _telvoMexs[(int)adr.nAddress].startSecTime = secTime;
                _telvoMexs[(int)adr.nAddress].temperature = temperature;
                _telvoMexs[(int)adr.nAddress].points = null;             
                _eWake.Set();
               
                return S_Result.Success;
                
            }

            public override void Clear()
            {
                _eDestroy.Set();
                _thread.Abort();
            }

            /// <summary>
            /// The lock covers only returning the reference; the list is the same one Init clears
            /// and refills.
            /// </summary>
            public List<CTelvoMex> TelvoMexs
            {
                get
                {
                    lock (_lockData)
                        return _telvoMexs;
                }
            }

            /// <summary>
            /// Rebuilds the unit list from a fresh Enumerate, with the caller already holding
            /// _lockData. The local Devices hides the field. The field is replaced only when every
            /// unit's info was read, so a failure leaves the previous array in place and a later
            /// pass retries.
            /// </summary>
            bool Init()
            {
                SAddress adr = new SAddress { sSerial = Serial, nAddress = 0 };
                Enumerate(adr, out SDevice[] Devices, out int cnt);

                _telvoMexs.Clear();
                for (int i = 0; i < cnt; ++i)
                {
                    var lp = new CTelvoMex();
                    lp.Address = new SAddress { sSerial = Serial, nAddress = Devices[i].nAddress };

                    var l = lp;
                    _telvoMexs.Add(l);

                    if( GetDeviceInfo( l.Address, out l.DeviceInfo) != Result.Success)
                        return false;

                    // Name info is read once here; later refreshes come from the nvmTime
                    // countdown.
                    GetNvmInfo( l.Address, NvmType.DeviceName, out l.nvmInfo);
                }

                this.Devices = Devices;
                return true;
            }

            /// <summary>
            /// Refreshes each unit's status according to DefaultStatusMode, then tops up point
            /// buffers and due name reads; returning false makes the worker re-initialise.
            /// </summary>
            bool Update()
            {
                lock (_lockData)
                {
                    switch (DefaultStatusMode)
                    {
                        case StatusMode.Single:
                            {
                                foreach (var telvoMex in _telvoMexs)
                                {
                                    // Either a ClusterChanged result or the ClusterChanged flag on
                                    // the returned status ends the pass with false.
                                    if (GetDeviceStatus(telvoMex.Address, out telvoMex.DeviceStatus) == Result.ClusterChanged || telvoMex.DeviceStatus.Flags.HasFlag(Flag.ClusterChanged))
                                        return false;
                                }

                                break;
                            }
                        case StatusMode.Array:
                            {
                                var adr = new SAddress { sSerial = Serial, nAddress = 0 };

                                // The flag is true while the call succeeded. It drops to false
                                // when the call fails or any unit flags ClusterChanged, and false
                                // with a non-empty list makes Update fail.
                                bool bClusterChanged = GetDeviceStatus(adr, _telvoMexs.Count, out SDeviceStatus[] dss) == Result.Success;

                                // WatchDogAllInit
                                bool bAllInit = true;

                                // With no units, this check is skipped and bAllInit stays true, so
                                // only the watchdog can fail the pass.
                                if (_telvoMexs.Count > 0)
                                {
                                    for (int i = 0; i < dss.Length; ++i)
                                    {
                                        _telvoMexs[i].DeviceStatus = dss[i];

                                        if (dss[i].status != 0)
                                            bAllInit = false;

                                        if (dss[i].Flags.HasFlag(Flag.ClusterChanged))
                                            bClusterChanged = false;
                                    }

                                    if (bClusterChanged == false)
                                        return false;
                                }

                                // Four consecutive passes with every status 0 push the counter to
                                // 4 and Update returns false; any pass with a non-zero status
                                // resets it to 0.
                                if (bAllInit == true)
                                {
                                    if (++_iWatchDogAllInit > 3)
                                        return false;
                                }
                                else
                                    _iWatchDogAllInit = 0;
                                break;
                            }
                    }

                    // Runs after either status mode, and is the only work done for any other mode
                    // value.
                    for (int i = 0; i < _telvoMexs.Count; ++i)
                    {
                        // A negative value means the countdown started by WriteNvm has run out.
                        if(_telvoMexs[i].nvmTime < 0)
                        {
                            _telvoMexs[i].nvmTime = 0;
                            GetNvmInfo( _telvoMexs[i].Address, NvmType.DeviceName, out _telvoMexs[i].nvmInfo);
                        }



                        // Cached row count. A device count smaller than this means the points
                        // restarted on the device, so the cache is dropped and rebuilt from 0.
                        var totalSec = _telvoMexs[i].points == null ? 0 : _telvoMexs[i].points.GetLength(0);
                        if (totalSec > _telvoMexs[i].DeviceStatus.uCntPoints)
                        {
                            _telvoMexs[i].points = null;
                            totalSec = 0;
                        }

                        // Fetches only the missing tail: 10 cached rows and uCntPoints 15 asks for
                        // 5 points starting at row 10.
                        if (totalSec < _telvoMexs[i].DeviceStatus.uCntPoints)
                        {
                            if (base.GetPoints(_telvoMexs[i].Address, 0, totalSec, _telvoMexs[i].DeviceStatus.uCntPoints - totalSec, out ushort[,] points, out int cntPoints) == GP_Result.Success)
                            {
                                ushort[,] oldPoints = _telvoMexs[i].points;
                                // Grows the buffer to the old rows plus the rows returned; the
                                // column count comes from the fresh block.
                                _telvoMexs[i].points = new ushort[totalSec + cntPoints, points.GetLength(1)];

                                if (oldPoints != null)
                                    Array.Copy(oldPoints, _telvoMexs[i].points, oldPoints.Length);

                                // Appends the new block at flat offset totalSec * columns, right
                                // after the copied rows.
                                Array.Copy(points, 0, _telvoMexs[i].points, totalSec * _telvoMexs[i].points.GetLength(1), points.Length);
                            }
                        }
                    }
                }

                return true;
            }
        }
    }

    /// <summary>
    /// Public holder of a unit's address, info and status; inside TelvoMexMultiThread the private
    /// nested CTelvoMex is used instead.
    /// </summary>
    public class CTelvoMex
    {
        public SAddress Address { get; set; }
        public SDeviceInfo DeviceInfo { get; set; }
        public SDeviceStatus DeviceStatus { get; set; }
    }
}
