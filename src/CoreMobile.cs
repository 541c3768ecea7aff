/*
 * Sends command requests to a selected Bluetooth LE device and decodes the replies for
 * CoreDesktop. Each request method clears the shared _abWrite buffer, fills in a command byte and
 * its arguments, sets _cntWrite and starts TransactCoroutine. TransactCoroutine cuts the payload
 * into packets with a 7-byte header, writes them to one characteristic and waits for a
 * notification on the characteristic hooked up by SubscribeChar. The payload of the last reply is
 * copied into _abRead, and CompletedTransact parses it by command, calls the matching CoreDesktop
 * result method and then asks the queue manager for the next request. _abWrite, _abRead and the
 * transaction flags are shared fields, so requests must run one at a time; isFree is false while
 * one is running.
 */
using System;
using System.Collections;
using System.Text;
using TelvoMex;
using UnityEngine.SceneManagement;
using UnityEngine;

/// <summary>Класс, отвечающий за передачу запросов на устройство и получение ответов.</summary>
public class CoreMobile : MonoBehaviour, ICoreMobile
{
    public Result resBuffer;
    //blutooth
    int counterWrite = 0;


    /// <summary>
    /// Transacter used only by GetClusters; it is assigned from outside through the Transacter
    /// property and is not created here.
    /// </summary>
    TransacterBluetooth _transacter;
    /// <summary>Current transacter</summary>
    public TransacterBluetooth Transacter
    {
        get { return _transacter; }
        set { _transacter = value; }
    }
    /// <summary>
    /// Returns whatever the transacter's List returns for the vid/pid pair below and passes the
    /// found serials out through the out parameter.
    /// </summary>
    public int GetClusters(out String[] serials) { return _transacter.List(vid, pid, out serials); }

    /// <summary>
    /// Every packet starts with a 7-byte header: offset low/high, total size low/high, chunk size,
    /// a flag byte and the device address. Replies use the same positions, so bytes 0..6 are the
    /// header and byte 7 is the first payload byte.
    /// </summary>
    const int _iPacketHeaderSize = 7;
    /// <summary>
    /// Full packet length; 244 minus the 7-byte header leaves 237 payload bytes per packet.
    /// </summary>
    const int PACKET_SIZE = 244;
    const int PACKET_DATA_SIZE = (PACKET_SIZE - _iPacketHeaderSize);
    /// <summary>
    /// Vendor and product identifiers, passed only to the transacter's List in GetClusters.
    /// </summary>
    ushort vid = 0x1209;
    ushort pid = 0xB151;
    /// <summary>
    /// Reply timeout: the wait loop polls every repeatTime seconds and gives up once the counter
    /// passes repeatCounter, which comes to nine 0.04 s waits, about 0.36 s per packet.
    /// </summary>
    int repeatCounter = 8;
    float repeatTime = 0.04f;
    /// <summary>
    /// Staging buffer for the outgoing payload. Each request method clears it first, so any
    /// argument byte it does not set goes out as zero.
    /// </summary>
    private byte[] _abWrite = new byte[65535];
    /// <summary>
    /// Payload of the reply. It is cleared at the start of each transaction and again before the
    /// reply is copied in, so after a failure it reads as zeros.
    /// </summary>
    private byte[] _abRead = new byte[65535];
    /// <summary>
    /// _cntWrite is the number of payload bytes to send and must be set before TransactCoroutine
    /// starts; _cntRead takes the total size from the reply header.
    /// </summary>
    private int _cntWrite, _cntRead;
    /// <summary>
    /// Number of reply payload bytes actually copied into _abRead. The parsers clamp their counts
    /// to it.
    /// </summary>
    private int iReaded;

    /// <summary>
    /// Command codes written to payload byte 0. The device echoes the code at reply byte 7, and
    /// TransactCoroutine checks that echo.
    /// </summary>
    enum COMMAND : byte
    {
        /// <summary>Get device identification</summary>
        GET_DEVICE_INFO = 0x02,
        /// <summary>Enumerate devices</summary>
        ENUMERATE = 0x35,
        /// <summary>Get device status</summary>
        GET_DEVICE_STATUS = 0x03,
        /// <summary>Get raw data</summary>
        GET_PD_DATA = 0x04,
        /// <summary>Set device status</summary>
        SET_TEST_STATE = 0x05,
        /// <summary>Get assay information</summary>
        GET_ASSAY_INFO = 0x37,
        /// <summary>Upload assay data</summary>
        WRITE_ASSAY = 0x38,
        /// <summary>Change assay status</summary>
        SET_ASSAY_STATUS = 0x39,
        /// <summary>Get accelerometer data</summary>
        GET_INCLINATION = 0x3A,
        /// <summary>Read NVM data</summary>
        GET_NVM_DATA = 0x40,
        /// <summary>Write NVM data</summary>
        SET_NVM_DATA = 0x41,
        /// <summary>Get device errors</summary>
        GET_ERRORS = 0x45,
        /// <summary>Set displayed data</summary>
        SET_DISPLAYED_DATA = 0x46,
        /// <summary>Get power device information</summary>
        GET_POWER_INFO = 0x49,


        GET_HEATER_DATA = 0x07,
        GET_HEATER_PARAM = 0x08,
        SET_HEATER_PARAM = 0x09,
        HEAT_CONTROL = 0x10,
        GET_RAW_DETECTOR_DATA = 0x22,
        DETECTOR_CONTROL = 0x34,
        ERROR_RESET = 0x78,
        CONFIRM = 0x42
    }
    /// <summary>
    /// Device error codes read from reply byte 7 when the header's error bit is set; only
    /// CLUSTER_CHANGED is compared in this class.
    /// </summary>
    enum ERROR : byte
    {
        COMMAND_SPECIFIC = 0xA0,
        INVALID_HEADER = 192,
        INVALID_PACKET_SEQUENCE = 193,
        WRONG_CRYPT_SIZE = 209,
        CRYPT_CRC = 208,
        UNKNOWN_COMMAND=5,
        WRONG_ADDRESS=10,
        CLUSTER_CHANGED=11

    }

    /// <summary>
    /// False from the start of TransactCoroutine until CompletedTransact runs, and therefore also
    /// while a request is waiting for its reply.
    /// </summary>
    internal bool isFree = true;


	/// <summary>
	/// Registers for notifications on the subscribe characteristic of the selected device.
	/// Transactions depend on this, because the notification callback is the only place that clears
	/// isTransacting and stores the reply.
	/// </summary>
	public void SubscribeChar()
	{
        var device = FoundDeviceListScript.selectedDevice;

        if (device == null)
        {
            Debug.Log("::: ERROR! CANT SUB! THE DEVICE IS NULL");
            return;
        }
        BluetoothLEHardwareInterface.SubscribeCharacteristic(device.Address, serviceUUID, subscribeUUID, (characteristic) => { Debug.Log("::Subscribed char"); },
            (characteristic, bytes) => {
                Debug.Log("Received callback from char!");
                // Notifications are kept only while a packet is waiting for a reply; any that
                // arrive at other times are dropped.
                if (isTransacting)
                {
                    isTransacting = false;
                    transactBuffer = bytes;
                }
            });
    }

    /// <summary>
    /// Service, write characteristic and notify characteristic used for every exchange with the
    /// device.
    /// </summary>
    private string serviceUUID = "9ad00001-ff26-11eb-9a03-0242ac130003";
    private string writeUUID = "9ad00002-ff26-11eb-9a03-0242ac130003";
    private string subscribeUUID = "9ad00003-ff26-11eb-9a03-0242ac130003";
    /// <summary>
    /// Set true just before each packet is written. It is cleared either by the notification
    /// callback, which has then stored the reply, or by the timeout in the wait loop.
    /// </summary>
    bool isTransacting = false;

    /// <summary>
    /// Holds the most recent notification bytes, which the read step parses as one reply packet.
    /// </summary>
    byte[] transactBuffer;
    bool isLongTransacting = false;

    /// <summary>
    /// Sends SET_DISPLAYED_DATA with the display type in byte 1 and type-specific values in bytes
    /// 2..3. The payload length stays 4 even when the type fills fewer bytes; unused bytes stay
    /// zero because of the clear.
    /// </summary>
    public void SetDisplayedDataBT(SAddress adr, DisplayType dt, byte nPingTime, ushort nLineNumber, byte nVolume, byte nDuration)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // команда
        _abWrite[0] = (byte)COMMAND.SET_DISPLAYED_DATA;
        // тип
        _abWrite[1] = (byte)dt;
        // добавить значения, зависит от типа
        switch (dt)
        {
            case DisplayType.PingTimeSec:
                {
                    _abWrite[2] = nPingTime;
                    break;
                }
            case DisplayType.LineNumber:
                {
                    // Line number is sent little-endian, low byte first; for example 300 is sent
                    // as 0x2C, 0x01.
                    _abWrite[2] = (byte)nLineNumber;
                    _abWrite[3] = (byte)(nLineNumber >> 8);
                    break;
                }
            case DisplayType.Sound:
                {
                    _abWrite[2] = nVolume;
                    _abWrite[3] = nDuration;
                    break;
                }
        };
        // нужно для корректного transactcoroutine
        _cntWrite = 4;
        // No reply parsing exists for this command, so completion only triggers the queue check.
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_DISPLAYED_DATA));

    }
   

    /// <summary>
    /// Writes bytes into device NVM at offset from. The payload is the command, a zero byte, the
    /// offset and the length (each 16-bit little-endian), then the data. For example, 300 data
    /// bytes give _cntWrite 306, which TransactCoroutine sends as two packets of 237 and 69 bytes.
    /// </summary>
    public void WriteDeviceDataIphoneBT(SAddress adr, int from, byte[] bytes)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        int cnt = 0;
        // команда
        _abWrite[cnt++] = (byte)COMMAND.SET_NVM_DATA;
        _abWrite[cnt++] = 0;
        // с какой позиции и какое кол-во в байтах
        _abWrite[cnt++] = (byte)from;
        _abWrite[cnt++] = (byte)(from >> 8);
        _abWrite[cnt++] = (byte)bytes.Length;
        _abWrite[cnt++] = (byte)(bytes.Length >> 8);
        Array.Copy(bytes, 0, _abWrite, cnt, bytes.Length);
        // нужно для корректного transactcoroutine
        _cntWrite = 6 + bytes.Length;
        // On completion only the result code is passed to ResultWriteToDevice; the reply contents
        // are not read.
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_NVM_DATA));

    }


    /// <summary>
    /// Remembers which confirmation was sent so that CompletedTransact can report it together with
    /// the reply.
    /// </summary>
    ConfirmType _confReason;
    /// <summary>
    /// Sends CONFIRM with the ConfirmType value in byte 1. The string built first is used only for
    /// the log message.
    /// </summary>
    public void ConfirmBT(SAddress adr, ConfirmType ct)
    {
        string thatStr = "";
        if (ct == ConfirmType.Refuse)
        {
            thatStr = "refuse";
        }
        if (ct == ConfirmType.Proceed)
        {
            thatStr = "proceed";
        }
        if (ct == ConfirmType.GetReason)
        {
            thatStr = "reason";
        }
        Debug.Log("ConfirmBT! com = " + thatStr);
        _confReason = ct;
        Array.Clear(_abWrite, 0, _abWrite.Length);
        _abWrite[0] = (byte)COMMAND.CONFIRM;
        _abWrite[1] = (byte)ct;
        _cntWrite = 2;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.CONFIRM));
    }

    /// <summary>
    /// Filled from the reply to GET_NVM_DATA in CompletedTransact.
    /// </summary>
    SNvmInfo _nvmInfo;

    /// <summary>Читать память устройства</summary>
    public void ReadDeviceDataBT(SAddress adr)
    {
        // A fresh object for each read, so values from an earlier read are not reused.
        _nvmInfo = new SNvmInfo();
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        int cnt = 0;
        // команда
        _abWrite[cnt++] = (byte)COMMAND.GET_NVM_DATA;
        _abWrite[cnt++] = 0;
        // читаем с 0 элемента
        _abWrite[cnt++] = 0;
        _abWrite[cnt++] = 0;
        // кол-во считываемых элементов массива
        _abWrite[cnt++] = 80;
        _abWrite[cnt++] = 0;
        _cntWrite = 6;

        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_NVM_DATA));
    }


    /// <summary>
    /// Requests the remaining points of channel row, with the count as 16-bit little-endian in
    /// bytes 3..4 and zeros in bytes 5..6.
    /// </summary>
    public void GetPointsRemainsBT(SAddress adr, int row, int cnt)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // тип запроса - остаток информации в устройстве
        _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
        _abWrite[1] = (byte)TypeGetRawData.Remains;
        // индекс канала
        _abWrite[2] = (byte)row;
        // кол-во запрашиваемых точек
        _abWrite[3] = (byte)cnt;
        _abWrite[4] = (byte)(cnt >> 8);
        _abWrite[5] = _abWrite[6] = (byte)(0);// not refresh

        _cntWrite = 7;

        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, (int)TypeGetRawData.Remains));
    }

    /// <summary>
    /// Requests cnt points of channel row starting at point from. The request type passed to the
    /// coroutine is Remains, so the reply is parsed and reported through the same points branch as
    /// GetPointsRemainsBT.
    /// </summary>
    public void GetPointsBT(SAddress adr, int from, int row, int cnt)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // тип запроса - точки
        _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
        _abWrite[1] = (byte)TypeGetRawData.Points;
        // индекс канала
        _abWrite[2] = (byte)row;
        Debug.Log("::FROM = " + from.ToString() + " AND COUNT = " + cnt.ToString());
        // с какой позиции - номер точки от 0
        _abWrite[3] = (byte)(from);
        _abWrite[4] = (byte)(from >> 8);
        // кол-во запрашиваемых точек
        _abWrite[5] = (byte)cnt;
        _abWrite[6] = (byte)(cnt >> 8);

        _cntWrite = 7;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, (int)TypeGetRawData.Remains));
    }

    /// <summary>
    /// Установить какую строку считать текущей/рабочей
    /// </summary>
    /// <param name="adr"></param>
    /// <param name="row">Индекс строки(канала)</param>
    public void SetPointCounterBG(SAddress adr, int row, int counter)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // тип запроса - счётчик точек
        _abWrite[0] = (byte)COMMAND.GET_PD_DATA;
        _abWrite[1] = (byte)TypeGetRawData.PointsCounter;
        // индекс канала
        _abWrite[2] = (byte)row;
        _abWrite[3] = (byte)counter;
        _abWrite[4] = (byte)(counter >> 8);
        _abWrite[5] = _abWrite[6] = (byte)(0);// not refresh

        _cntWrite = 7;

        // CompletedTransact has no branch for the PointsCounter request type, so this reply is not
        // parsed; only the queue check runs.
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_PD_DATA, (int)TypeGetRawData.PointsCounter));
    }


    public void SetAssayStatusBT(SAddress adr, AssayStatus stat)
    {
        // Saves the previous command byte before the clear; it is used only in the log message for
        // a mismatched reply.
        _oldCommand = _abWrite[0];
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.SET_ASSAY_STATUS;

        _abWrite[1] = (byte)stat;

        _cntWrite = 2;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_ASSAY_STATUS));
    }


    /// <summary>
    /// Starts a test with the duration in seconds in bytes 2..3, little-endian; only the low 16
    /// bits of secTime are sent. The Start request type is passed on so that
    /// ResultDeviceStartOrStopBT can tell start from stop.
    /// </summary>
    public void InitTestBT(SAddress adr, int secTime, int temperature)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
        // команда установить состояние теста
        _abWrite[1] = (byte)TypeTestControl.Start;
        Debug.Log("Time to test = " + secTime + " seconds");
        // время теста
        _abWrite[2] = (byte)secTime;
        _abWrite[3] = (byte)(secTime >> 8);

        // вот это нужно для корректной отработки transactcoroutine
        _cntWrite = 4;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_TEST_STATE, (int)TypeTestControl.Start));
    }

    /// <summary>
    /// Sends ERROR_RESET with no arguments; the one-byte payload is still padded to the 20-byte
    /// minimum write.
    /// </summary>
    public void ResetErrorsBT(SAddress adr)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.ERROR_RESET;
        _cntWrite = 1;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.ERROR_RESET));
    }

    /// <summary>
    /// Uses the same SET_TEST_STATE command as InitTestBT, with the Stop type and a zero duration.
    /// </summary>
    public void StopBT(SAddress adr)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.SET_TEST_STATE;
        // команда установить состояние теста
        _abWrite[1] = (byte)TypeTestControl.Stop;
        // время теста
        _abWrite[2] = _abWrite[3] = (byte)0;


        _cntWrite = 4;

        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.SET_TEST_STATE, (int)TypeTestControl.Stop));
    }


    /// <summary>
    /// Command byte of the request before the current one, kept for the mismatch log.
    /// </summary>
    private byte _oldCommand;
    /// <summary>
    /// Device info record, recreated for each request and filled on a successful reply.
    /// </summary>
    private SDeviceInfo _di;
    public void GetDeviceInfoBT(SAddress adr)
    {
        _oldCommand = _abWrite[0];
        _di = new SDeviceInfo();
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.GET_DEVICE_INFO;
        _cntWrite = 1;

        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_DEVICE_INFO));
    }
    private SDeviceStatus _deviceStatus;
    public void GetDeviceStatusBT(SAddress adr)
    {

        _oldCommand = _abWrite[0];

        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // Created after the clear but before the coroutine starts, so a failed request reports a
        // record with default values.
        _deviceStatus = new SDeviceStatus();
        // название команды
        _abWrite[0] = ((byte)COMMAND.GET_DEVICE_STATUS);
        _cntWrite = 1;

        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.GET_DEVICE_STATUS));

    }


    /// <summary>
    /// Enumeration results: one record per device (address and serial), and their count.
    /// </summary>
    private SDevice[] _records;
    private int _cntDevices;
    public void GetEnumerateBT(SAddress adr)
    {
        // очистить массив
        Array.Clear(_abWrite, 0, _abWrite.Length);
        // название команды
        _abWrite[0] = (byte)COMMAND.ENUMERATE;
        _cntWrite = 1;
        StartCoroutine(TransactCoroutine(adr, (byte)COMMAND.ENUMERATE));
    }

    /// <summary>
    /// Points from the last successful points reply, four ushort values per point; they are left
    /// unchanged when a points request fails.
    /// </summary>
    private ushort[,] _points;
    private int _cntPoints;
    /// <summary>
    /// Runs one request: it sends _abWrite[0.._cntWrite) as packets, waits for a reply to each,
    /// validates the last reply and hands over to CompletedTransact. Every path calls
    /// CompletedTransact exactly once, except the debug early exit.
    /// </summary>
    IEnumerator TransactCoroutine(SAddress adr, byte command, int request_type = -1)
    {
        if (CoreDesktop.Self.isDebug)
        {
            // In debug mode nothing is sent and CompletedTransact is not called, so no result
            // callback or queue check follows.
            yield break;
        }
	    isLongTransacting = false;
		CoreDesktop.Self.GetComponent<MainMenuDesktop>().DisplayDebugInfo("::Start command = " + command);
        Array.Clear(_abRead, 0, _abRead.Length);
        isFree = false;

		byte nAddrNumber = 0;

        //left the device! stop transacting
        var device = FoundDeviceListScript.selectedDevice;

        if (device == null)
        {
            Debug.Log("::: ERROR! CANT TRANSACT! THE DEVICE IS NULL");
            // Reports the failure through the normal completion path, so isFree is set back to
            // true and the queue is still checked.
            CompletedTransact(Result.TransactError, command, adr.nAddress, request_type);
            yield break;
        }

        bool wrote = false;
        bool isError = false;
        int cnt = 0;
        isTransacting = false;
        // One-byte placeholder so the buffer is never null before the first notification arrives.
        transactBuffer = new byte[1];
        Debug.Log("::: _cntWrite = " + _cntWrite);

        //initing write
        var iWrited = 0;
        // Each pass sends one chunk of at most 237 bytes. For _cntWrite 300 the chunks are offset
        // 0 with 237 bytes, then offset 237 with 63 bytes.
        while (iWrited < _cntWrite)
        {
            var iDataSize = (_cntWrite - iWrited) < PACKET_DATA_SIZE ? (_cntWrite - iWrited) : PACKET_DATA_SIZE;

            byte[] abDataWrite = new byte[1 + PACKET_SIZE];
            // Payload goes after a spare byte 0 and the 7 header bytes; the spare byte is dropped
            // when thatBuffer is cut from index 1.
            Array.Copy(_abWrite, iWrited, abDataWrite, 1 + _iPacketHeaderSize, iDataSize);
            int i = 1;
            // Header fields: chunk offset and total payload size as 16-bit little-endian, then
            // chunk size, a constant 1 and the target address.
            abDataWrite[i++] = (byte)(iWrited);
            abDataWrite[i++] = (byte)(iWrited >> 8);
            abDataWrite[i++] = (byte)_cntWrite;
            abDataWrite[i++] = (byte)(_cntWrite >> 8);
            abDataWrite[i++] = (byte)iDataSize;
            abDataWrite[i++] = 1;
            UnityEngine.Debug.Log($"++++++++++IN COROUTINE ADDRESS = {adr.nAddress}");
            abDataWrite[i++] = adr.nAddress;

            byte[] thatBuffer = new byte[PACKET_SIZE];
            Array.Copy(abDataWrite, 1, thatBuffer, 0, PACKET_SIZE);

            isError = false;
            isTransacting = true;


            // Sends the header plus the chunk, but never fewer than 20 bytes. A 1-byte command
            // therefore goes out as 20 bytes, with zeros after byte 8.
            BluetoothLEHardwareInterface.WriteCharacteristic(device.Address, serviceUUID, writeUUID, thatBuffer, Math.Max(20, _iPacketHeaderSize + iDataSize), true, (characteristic) =>
            {
                wrote = true;
                Debug.Log("Data sent!");
            });
            Debug.Log("Write inited");

            cnt = 0;
            // Polls until the notification callback clears isTransacting. On the ninth poll, cnt
            // exceeds 8, so the loop marks a timeout error and ends.
            while (isTransacting)
            {
                Debug.Log("Waiting for response");
                if (++cnt > repeatCounter)
                {
                    isTransacting = false;
                    wrote = true;
                    isError = true;
                }

                yield return new WaitForSeconds(repeatTime);
            }

            //this means that packet was received => write is complete
            if (isTransacting && !wrote)
            {
                Debug.Log("::ERROR! PACKET RECEIVED BUT WRITE IS NOT COMPLETE");
                isError = true;
            }



            // A timeout aborts the whole request; later chunks are not sent.
            if (isError)
            {
                counterWrite++;
                Debug.Log("::ERROR WRITE = " + counterWrite.ToString());
                CompletedTransact(Result.TransactError, command, adr.nAddress, request_type);
                yield break;
            }

            // Advances by a full chunk; after the last, shorter chunk this goes past _cntWrite and
            // ends the loop.
            iWrited += PACKET_DATA_SIZE;
        }

        //reading part
        byte[] abReadRaw = new byte[PACKET_SIZE];
        Array.Clear(_abRead, 0, _abRead.Length);
        _cntRead = 0;

		// Only the notification that answered the last packet is parsed; replies to earlier chunks
		// are overwritten.
		abReadRaw = transactBuffer;
        yield return new UnityEngine.WaitForSeconds(repeatTime);
        // The high bit of header byte 5 marks a device error. The error code is in byte 7 and the
        // address in byte 6.
        if ((abReadRaw[_iPacketHeaderSize - 2] & 0x80) != 0)
        {

            if (abReadRaw[_iPacketHeaderSize + 0] == (byte)ERROR.CLUSTER_CHANGED)
            {
                // CLUSTER_CHANGED is passed as details so the completion code can tell it apart;
                // other errors pass reply byte 9 as details.
                CompletedTransact(Result.TransactError, command, abReadRaw[_iPacketHeaderSize - 1], (byte)ERROR.CLUSTER_CHANGED);
                yield break;
            }
            else
            {
                Debug.Log("::ERROR Default error. abReadRaw[7] = " + abReadRaw[_iPacketHeaderSize + 0]);
                CoreDesktop.Self.GetComponent<MainMenuDesktop>().DisplayDebugInfo("::ERROR Default error. abReadRaw[7] = " + abReadRaw[_iPacketHeaderSize + 0].ToString());
                CompletedTransact(Result.TransactError, command, abReadRaw[_iPacketHeaderSize - 1], (int)abReadRaw[_iPacketHeaderSize + 2]);
                yield break;
            }
        }
        // The reply must echo the command that was sent. Otherwise the reply belongs to another
        // request and the request fails.
        if (abReadRaw[_iPacketHeaderSize + 0] != _abWrite[0])
        {
            byte _nAddr = adr.nAddress;
            if (abReadRaw.Length >= (6 + 1))
            {
                // Uses the address from reply byte 6 when the reply is long enough to hold it;
                // otherwise the requested address is kept.
                _nAddr = abReadRaw[_iPacketHeaderSize - 1];
            }
            Debug.Log("*********************************************************************");
            Debug.Log("::ERROR  ReceivedCommand =" + abReadRaw[_iPacketHeaderSize + 0] + " AskedCommand = " + _abWrite[0] + ", previous command =" + _oldCommand);
            Debug.Log("***********************************************************************");
            CompletedTransact(Result.TransactError, command, _nAddr, request_type);
            yield break;
        }

		nAddrNumber = abReadRaw[_iPacketHeaderSize-1];

		// _cntRead is the total payload size from header bytes 2..3, and byte 4 is the size of the
		// chunk in this packet.
		_cntRead = ((int)abReadRaw[(_iPacketHeaderSize-5)] | (int)abReadRaw[(_iPacketHeaderSize-4)]<<8);
		byte _iRectDataSize = abReadRaw[(_iPacketHeaderSize-3)];
		// Copies no more than the bytes actually received after the header. For example, a chunk
		// size of 30 in a 20-byte notification copies only 13 bytes.
		int iCopySize = Math.Min((int)_iRectDataSize, Math.Max(0, abReadRaw.Length - _iPacketHeaderSize));
		Array.Copy(abReadRaw,_iPacketHeaderSize,_abRead,0,iCopySize);

        iReaded = 0;
        iReaded = iCopySize;

        isError = false;
        cnt = 0;
        isTransacting = false;

        Debug.Log("::Transaction:: Completed correctly. Command " + command);
        // Success carries the reply's address from byte 6 rather than the address that was
        // requested.
        CompletedTransact(Result.Success, command, nAddrNumber, request_type);
    }

    /// <summary>
    /// Marks the core free, parses _abRead according to the command and forwards the result to
    /// CoreDesktop when it exists. Offsets count from payload byte 0, which is the echoed command,
    /// so fields start at index 1.
    /// </summary>
    void CompletedTransact(Result r, byte command, byte addr_num, int details = -1)
    {
        isFree = true;
        if (command == (byte)COMMAND.GET_DEVICE_STATUS)
        {
            if (r == Result.Success)
            {
                // Status reply: two single-byte states, then 16-bit little-endian fields at 3..12,
                // the battery percentage at 13 and the error fields at 14..17.
                _deviceStatus.status = (DeviceStatus)_abRead[1];
                _deviceStatus.assayStatus = (AssayStatus)_abRead[2];
                _deviceStatus.uSecFromStart = (ushort)(_abRead[3] | (_abRead[4] << 8));
                _deviceStatus.uPercentComplete = (ushort)(_abRead[5] | (_abRead[6] << 8));
                _deviceStatus.uTemp = (ushort)(_abRead[7] | (_abRead[8] << 8));
                _deviceStatus.uCntPoints = (ushort)(_abRead[9] | (_abRead[10] << 8));
				_deviceStatus.Flags = (Flag)(byte)(_abRead[11] | (_abRead[12] << 8));
                _deviceStatus.uPercentBatteryCharge = (byte)(_abRead[13]);
				_deviceStatus.uLastError = (ushort)(_abRead[14] | (_abRead[15] << 8));
				_deviceStatus.uCntErrors = (ushort)(_abRead[16] | (_abRead[17] << 8));
            }
            else
            {
                Debug.Log("::ERROR GET_DEVICE_STATUS failed");
            }
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultDeviceStatusBT(r, _deviceStatus, addr_num);
            }
        } 
               
        if (command == (byte)COMMAND.ENUMERATE)
        {
            if (r == Result.Success)
            {
				// The count in byte 1 is clamped to the 9-byte records that fit in the received
				// data. For example, iReaded 20 allows (20-2)/9 = 2 records even if byte 1 says 5.
				_cntDevices = Math.Min((int)_abRead[1], Math.Max(0, (iReaded - 2) / 9));
                _records = new SDevice[_cntDevices];
				int iCur = 2;
                for (int i = 0; i < _cntDevices; i++)
                {
                    _records[i].nAddress = _abRead[iCur++];
                    // Each record is an address byte followed by an 8-byte serial in big-endian
                    // order, unlike the little-endian 16-bit fields elsewhere.
                    _records[i].nSerial = ((ulong)_abRead[iCur] << 56) | ((ulong)_abRead[iCur + 1] << 48) | ((ulong)_abRead[iCur + 2] << 40)
                    | ((ulong)_abRead[iCur + 3] << 32) | ((ulong)_abRead[iCur + 4] << 24) | ((ulong)_abRead[iCur + 5] << 16)
                    | ((ulong)_abRead[iCur + 6] << 8) | (ulong)_abRead[iCur + 7];
                    iCur += 8;
                }
            }
            else
            {
                Debug.Log("::ERROR ENUMERATE failed");
                _cntDevices = 0;
                _records = new SDevice[0];
            }
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultEnumerateBT(r, _cntDevices, _records);
            }
        }
        if (command == (byte)COMMAND.GET_DEVICE_INFO)
        {
            if (r == Result.Success)
            {
                // Device info: 16-bit little-endian versions at 1..6, production month and year at
                // 7..8, a big-endian serial at 9..16 and a little-endian 32-bit revision at
                // 17..20.
                _di.nProtocolVersion = (ushort)(_abRead[1] | (_abRead[2] << 8));
                _di.nHardwareVersion = (ushort)(_abRead[3] | (_abRead[4] << 8));
                _di.nFirmwareVersion = (ushort)(_abRead[5] | (_abRead[6] << 8));
                _di.nProductionMonth = (byte)_abRead[7];
                _di.nProductionYear = (byte)_abRead[8];
                _di.nSerial = ((ulong)_abRead[9]) << 56 | ((ulong)_abRead[10]) << 48
                    | ((ulong)_abRead[11]) << 40 | ((ulong)_abRead[12]) << 32
                    | ((ulong)_abRead[13]) << 24 | ((ulong)_abRead[14]) << 16
                    | ((ulong)_abRead[15]) << 8 | (ulong)_abRead[16];
                _di.nRevision = (uint)_abRead[17] | (uint)_abRead[18] << 8 | (uint)_abRead[19] << 16 | (uint)_abRead[20] << 24;
                _di.nCommandMaxSize = (ushort)(_abRead[21] | (_abRead[22] << 8));
                _di.nCntDetChannels = (byte)_abRead[23];
                _di.nCntHeatChannels = (byte)_abRead[24];
                _di.nFirmwareRevisionFlag = (byte)_abRead[25];

                // Bytes 26..33 become an 8-character string, one char per byte, with no trimming
                // of zero bytes.
                StringBuilder mystr = new StringBuilder();
                mystr.Length = 8;
                mystr[0] = (char)_abRead[26];
                mystr[1] = (char)_abRead[27];
                mystr[2] = (char)_abRead[28];
                mystr[3] = (char)_abRead[29];
                mystr[4] = (char)_abRead[30];
                mystr[5] = (char)_abRead[31];
                mystr[6] = (char)_abRead[32];
                mystr[7] = (char)_abRead[33];
                _di.szMfgSerial = mystr.ToString();
            }
            else
            {
                Debug.Log("::ERROR GET_DEVICE_INFO failed");
            }
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultDeviceInfoBT(r, _di);
            }
        }
        if (command == (byte)COMMAND.SET_TEST_STATE)
        {
            if (r != Result.Success)
            {
                Debug.Log("::ERROR SET_TEST_STATE failed");
            }
            if (CoreDesktop.Self != null)
            {
                // details carries the Start or Stop type given when the request was made.
                CoreDesktop.Self.ResultDeviceStartOrStopBT(r, details);
            }
        }
        if (command == (byte)COMMAND.ERROR_RESET)
        {
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultResetErrorsBT(r);
            }
            if (r != Result.Success)
            {
                Debug.Log("::ERROR ERROR_RESET failed");
            }
        }
        if (command == (byte)COMMAND.CONFIRM)
        {
            if (CoreDesktop.Self != null)
            {
                short iDelta = 0;
                if (r == Result.Success)
                {
                    // Signed 16-bit little-endian value from bytes 2..3; it is zero when the
                    // request failed.
                    iDelta = (short)((short)_abRead[2] | (short)((short)_abRead[3] << 8));
                }
                CoreDesktop.Self.ResultConfirmBT(r, iDelta, _confReason);
            }
        }
        if (command == (byte)COMMAND.SET_NVM_DATA)
        {
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultWriteToDevice(r);
            }
        }
        if (command == (byte)COMMAND.GET_NVM_DATA)
        {
            if (CoreDesktop.Self != null)
            {
				// Byte count from bytes 1..2, clamped to the data received after the 3-byte
				// prefix. After a failure, _abRead was cleared, so the count is zero and
				// Deserialize receives an empty array.
				int cntNvmBytes = (int)_abRead[1] | ((int)_abRead[2])<<8;
                cntNvmBytes = Math.Min(cntNvmBytes, Math.Max(0, iReaded - 3));
                byte[] abFlash = new byte[cntNvmBytes];
                Array.Copy(_abRead, 3, abFlash, 0, cntNvmBytes);
                _nvmInfo.Deserialize(abFlash);
                CoreDesktop.Self.ResultReadFromDeviceBT(r, _nvmInfo);
            }
        }
        if (command == (byte)COMMAND.SET_ASSAY_STATUS)
        {
            if (r != Result.Success)
            {
                Debug.Log("::ERROR SET_ASSAY_STATUS failed");
            }
            if (CoreDesktop.Self != null)
            {
                CoreDesktop.Self.ResultSetAssayStatusBT(r);
            }
        }
        if (command == (byte)COMMAND.GET_PD_DATA)
        {
            // Only Remains replies are parsed; GetPointsBT also uses this type, and PointsCounter
            // replies fall through.
            if (details == (int)TypeGetRawData.Remains)
            {
                if (r == Result.Success)
                {
					Debug.Log("parsing points data!");
						int i = 3;
                    // Point count is in bytes 3..4. The point data starts at byte 7, after the
                    // remaining header fields of the reply.
                    _cntPoints = (int)_abRead[3] | (int)_abRead[4] << 8;
						   i = 5;
					i = i + 1;
					i = i + 1;
                    // Clamps the count to whole 8-byte points in the received data. For example,
                    // iReaded 47 allows (47-7)/8 = 5 points.
                    _cntPoints = Math.Min(_cntPoints, Math.Max(0, (iReaded - i) / (4 * 2)));
                    _points = new ushort[_cntPoints, 4];
                    // Raw byte copy into the ushort array, so each value is taken in the machine's
                    // byte order.
                    System.Buffer.BlockCopy(_abRead, i, _points, 0, _cntPoints*4*2);
                }
                else
                {
                    Debug.Log("::ERROR GET_POINTS failed");
                }
                if (CoreDesktop.Self != null)
                {
                    // A failed request still reports _points and _cntPoints, which hold the values
                    // from the previous successful reply.
                    CoreDesktop.Self.ResultPointsBT(r, _points, _cntPoints);
                }
            }
        }
        // Runs after every completion, whatever the result, so the next queued request can start
        // once isFree is true.
        if (CoreDesktop.Self != null)
        {
            CoreDesktop.Self.QueueManager.CheckQueue();
        }
    }
}
