/*
 * Drives a serial-port device programmer. A WMI search picks a driver object from the serial-port
 * descriptions, and a background thread writes a byte image to that driver sector by sector. Each
 * wrapper method locks the current driver object, calls one interface method and turns the
 * driver's byte-array error text into a string. ThreadProgrammingDevice calls these wrappers in a
 * fixed order: open the port found by the search thread, enter programming mode, write sectors,
 * verify, start the program, then close. _device and _curent_port are shared by the search thread
 * and the programming thread, and both events are raised on the worker threads, not on the UI
 * thread.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;

namespace SecurityProg
{
    #region "Описания делегатов и объявления событий"
    //Объявляем делегат для события ChangeDeviceConect
    delegate void delegateChangeDeviceConect(int nport);
    //Объявляем делегат для события ChangePercentProgramming
    delegate void delegateChangeStateProgrammingProc(int state, int percent);
    //Объявляем делегат для события MakeError
    delegate void delegateError(int nerror, string error);
    #endregion
    /// <summary>
    /// Holds one driver object in _device, which every FindDevice call replaces. It also holds the
    /// port last reported by the search thread, where 255 means nothing has been reported yet and
    /// differs from FindDevice's -1 for no device.
    /// </summary>
    class Device
    {
        // Указатель на библиотеку нашего керамата
        private IDevice _device;
        //хранит номер порта у которого обнаружен наш синий керомат
        private int _curent_port = 255;
        #region "Вспомогательная служебная функция"
        //based on
        //https://social.technet.microsoft.com/Forums/scriptcenter/en-US/931bcabb-2e66-47eb-98b1-3db9f7d130b7/unicode-characters?forum=ITCG
        [DllImport("Dll-communication.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static void mpCreate_port(int nport);
        //функция преобразующая массив байт нашей библиотеки в строку
        private string from_byte_array(byte[] data)
        {
            // Decodes a zero-terminated byte buffer from the driver, adding one character at a
            // time until the first zero byte or the end of the array.
            string S_RET = "";
            foreach (byte c in data)
            {
                if (c == '\0') break;
                // Bytes 0xC0 to 0xFF are read as the Windows-1251 Cyrillic letters: 0xC0 becomes
                // U+0410 and 0xFF becomes U+044F, a fixed shift of 0x350.
                if (c >= 0xc0)
                {
                    S_RET += (char)(c - 0xc0 + 0x410);
                }
                else
                {
                    // Every lower byte becomes the char with the same code, so ASCII text passes
                    // through unchanged.
                    S_RET += (char)(c);
                }
            }
            return S_RET;
        }
        #endregion
        #region "Функции с помощью которых мы можем обратиться к функциям нашей библиотеки"
        /// <summary>
        /// Each wrapper copies _device into a local first, so the lock, the call and the unlock all
        /// use one instance even if the search thread swaps _device mid-call. With no driver it
        /// returns -1 without calling anything.
        /// </summary>
        public int iCreateDevice(int nport, ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            // The lock serialises calls made on the same driver instance, for example from the
            // programming thread and from the UI.
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                // The driver may write up to 1024 bytes of error text. On a nonzero result that
                // text replaces error, and on zero the caller gets the fixed "Ok!".
                int iRet = device.CreateDevice(nport, bytes, 1024);
                if (iRet != 0)
                    error = from_byte_array(bytes);
                else
                    error = "Ok!";
                return iRet;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// Same pattern as iCreateDevice. The programming thread calls it on every failure path
        /// after the earlier error has been reported, so error is overwritten with the close
        /// result.
        /// </summary>
        public int iCloseDevice(ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                int iRet = device.CloseDevice(bytes, 1024);
                if (iRet != 0)
                    error = from_byte_array(bytes);
                else
                    error = "Ok!";
                return iRet;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// Only the sign matters: zero or positive counts as created, and a negative result or a
        /// missing driver counts as not created.
        /// </summary>
        public bool iIsCreateDevice()
        {
            IDevice device = _device;
            if (device == null) return false;
            Monitor.Enter(device);
            try
            {
                int iRet = device.IsCreateDevice();
                if (iRet < 0)
                    return false;
                else
                    return true;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        public int iEnterInProgrammMode(ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                int iRet = device.EnterInProgrammMode(bytes, 1024);
                if (iRet != 0)
                    error = from_byte_array(bytes);
                else
                    error = "Ok!";
                return iRet;
            }
            finally 
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// Returns 0, not -1, when no driver is present.
        /// </summary>
        public int iGetSizeSector()
        {
            IDevice device = _device;
            if (device == null) return 0;
            Monitor.Enter(device);
            try
            {
                return device.GetSizeSector();
            }
            finally 
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// Like iGetSizeSector, it returns 0 when there is no driver.
        /// </summary>
        public int iGetQuatitySectors()
        {
            IDevice device = _device;
            if (device == null) return 0;
            Monitor.Enter(device);
            try
            {
                return device.GetQuantitySectors();
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// nsector is a zero-based index. The data array is passed whole, so the driver receives
        /// any padding the caller added beyond one sector.
        /// </summary>
        public int iWriteSector(int nsector, byte[] data, ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                int iRet = device.WriteSector(nsector, data, bytes, 1024);
                if (iRet != 0)
                    error = from_byte_array(bytes);
                else
                    error = "Ok!";
                return iRet;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        /// <summary>
        /// Unlike the other wrappers, the buffer is decoded whatever the result, so on success
        /// error holds whatever text the driver left, not "Ok!".
        /// </summary>
        public int iVerification(int length_file, ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                int iRet = device.Verification(length_file, bytes, 1024);
                error = from_byte_array(bytes);
                return iRet;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        public int iStartProgramm(ref string error)
        {
            IDevice device = _device;
            if (device == null) return -1;
            Monitor.Enter(device);
            try
            {
                byte[] bytes = new byte[1024];
                int iRet = device.StartProgramm(bytes, 1024);
                if (iRet != 0)
                    error = from_byte_array(bytes);
                else
                    error = "Ok!";
                return iRet;
            }
            finally
            {
                Monitor.Exit(device);
            }
        }
        #endregion
        #region "Вспомогательные приватные функции в которых создаем нужный нам объект ,в зависимости от установленного устройства"
        // Функция для того чтобы найти синий керомат и создать объект с нужным нам интерфейсом
        //в данной реализации Chip терминал пересоздается каждый раз при открытии программатора,
        //не дожидаясь когда керомат подключиться
        // Возвращает: -1 нет устройства, значения >=0, номер COM порта
        public int FindDevice()
        {
            // The first port whose Description matches one of the two strings wins. _device is set
            // once the pass has its answer: that port's device, or null when no port matches.
            ManagementObjectSearcher search = new ManagementObjectSearcher("select * from Win32_SerialPort");
            // Each call runs a fresh WMI query, so a device plugged in or removed shows up on the
            // next pass.
            ManagementObjectCollection listPorts = search.Get();
            IDevice device = null;
            foreach (ManagementBaseObject port in listPorts)
            {
                // Any exception while reading one port, such as a missing property or a DeviceID
                // that is not COM followed by digits, is swallowed, and the loop moves on to the
                // next port.
                try
                {
                    if (port["Description"].ToString() == "CardBase USB to UART")
                    {
                        device = new Device_CardBase();
                    }
                    else if (port["Description"].ToString() == "VT USB Port")
                    {
                        device = new Device_Terminal();
                    }
                    else
                        device = null;
                    if (device != null)
                    {
                        // DeviceID is parsed as, for example, "com7" to "COM7" to "7" to 7.
                        String device_id = port["DeviceID"].ToString();
                        device_id = device_id.ToUpper();
                        device_id = device_id.Replace("COM", "");
                        int nport = int.Parse(device_id);
                        // _device is assigned only after the port number has parsed, so a port
                        // that throws never leaves a half-chosen driver. Both WMI objects are
                        // disposed before returning.
                        _device = device;
                        listPorts.Dispose();
                        search.Dispose();
                        return nport;
                    }
                }
                catch { }
            }
            // Reached when no port matched or every match threw. Clearing _device makes the
            // wrappers return their no-device values.
            _device = null;
            listPorts.Dispose();
            search.Dispose();
            return -1;
        }
        #endregion
        #region "Параллельный поток для поиска и создания обекта если вдруг Chip!Terminal пересоздастся"
        /// <summary>
        /// Loop flag for the search thread: set before the thread starts and cleared by
        /// StopThreadFindConect.
        /// </summary>
        private bool _working_thread_device_conect = false;
        //Объявляем делегат для события ChangeDeviceConect
        public delegateChangeDeviceConect ChangeDeviceConect;
        private Thread _tSeachDevice;
        private void ThreadSeachDevice()
        {
            // Polls without pause: Sleep(0) only gives up the rest of the time slice, so passes
            // run back to back, each with its own WMI query.
            while (_working_thread_device_conect)
            {
                int nport = FindDevice();
                // Compares the new port, or -1 for none, with the last one reported. The first
                // pass always differs from the initial 255 unless the device sits on that port.
                if (_curent_port != nport)
                {
                    // _curent_port is updated only when a handler is attached, so a change seen
                    // with no subscriber is reported on a later pass once one subscribes.
                    if (ChangeDeviceConect != null)
                    {
                        _curent_port = nport;
                        // The handler runs on the search thread.
                        ChangeDeviceConect(_curent_port);
                    }
                }
                Thread.Sleep(0);
            }
        }
        public void StartThreadFindConect()
        {
            // A second call while the thread is running does nothing.
            if (_working_thread_device_conect) return;
            _tSeachDevice = new Thread(new ThreadStart(ThreadSeachDevice));
            // The flag is set before Start so the loop condition is already true when the thread
            // begins.
            _working_thread_device_conect = true;
            _tSeachDevice.Start();
        }
        public void StopThreadFindConect()
        {
            if (!_working_thread_device_conect) return;
            _working_thread_device_conect = false;
            // Waits until the search thread ends after its current pass.
            while (_tSeachDevice.IsAlive)
                Thread.Sleep(0);
        }
        #endregion
        #region "Работа с паралельным потоком программирования"
        /// <summary>
        /// True from StartProgrammingDevice until ThreadProgrammingDevice returns by any path;
        /// while set, a second run is refused.
        /// </summary>
        bool _working_programm_thread = false;
        /// <summary>
        /// The image to write, already stripped of the driver's StartOffset bytes.
        /// </summary>
        byte[] _data_buffer;
        Thread _thread_programming;
        //Объявляем делегат для события ChangePercentProgramming
        private delegateChangeStateProgrammingProc _changeStateProgrammingProc;
        //Объявляем делегат для события MakeError
        private delegateError _makeError;
        /// <summary>
        /// The stage passed to progress handlers: 0 opening, 1 briefly after the sector count, 2
        /// writing, 3 verifying, 4 starting the program.
        /// </summary>
        private int _state_programming=0;
        /// <summary>
        /// Raises progress with the current stage and the given percent, and does nothing with no
        /// subscriber.
        /// </summary>
        private void OnChangeStateProgrammingProc(int percent)
        {
            if (_changeStateProgrammingProc != null)
                _changeStateProgrammingProc(_state_programming, percent);
        }
        private void OnSendErrorInfo(int nerr,ref string error_text)
        {
            if (_makeError != null)
                _makeError(nerr, error_text);
        }
        /// <summary>
        /// Событие возникающие когда надо отобразить состояние ItemBar
        /// </summary>
        public event delegateChangeStateProgrammingProc ChangeStateProgrammingProc
        {//Для защиты потоков
            // Add and remove take a lock on this Device so concurrent subscriptions don't lose
            // each other's changes. The raise methods read the field without that lock.
            add
            {
                lock (this)
                {
                    _changeStateProgrammingProc += value;
                }
            }
            remove
            {
                lock (this)
                {
                    _changeStateProgrammingProc -= value;
                }
            }
        }

        /// <summary>
        /// Событие возникающие когда надо вывести ошибку
        /// </summary>
        public event delegateError MakeError
        {//Для защиты потоков
            add
            {
                lock (this)
                {
                    _makeError += value;
                }
            }
            remove
            {
                lock (this)
                {
                    _makeError -= value;
                }
            }
        }
        /// <summary>
        /// Runs the whole programming sequence on its own thread. Every failed step takes the same
        /// path: report the step's error, close the device, report any close error, clear the run
        /// flag and return, so no later step runs after a failure.
        /// </summary>
        private void ThreadProgrammingDevice()
        {
            string error_text="";
            // Stage 0 with 0% tells handlers that a run has begun.
            _state_programming = 0;
            OnChangeStateProgrammingProc(0);
            //create device
            int iRet = iCreateDevice(_curent_port, ref error_text);
            // iCreateDevice above used _curent_port from the search thread, which is still 255 if
            // no port was ever reported.
            if (iRet != 0)
            {
                OnSendErrorInfo(iRet, ref error_text);
                iRet = iCloseDevice(ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                }
                _working_programm_thread = false;
                return;
            }
            //enter in program
            iRet = iEnterInProgrammMode(ref error_text);
            if (iRet != 0)
            {
                OnSendErrorInfo(iRet, ref error_text);
                iRet = iCloseDevice(ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                }
                _working_programm_thread = false;
                return;
            }
            OnChangeStateProgrammingProc(0);
            //clear program
            int size_sec = iGetSizeSector();
            // Splits the image into full sectors and a remainder: 1000 bytes with 256-byte sectors
            // give cnt_sec 3 and la_sec 232.
            int cnt_sec = _data_buffer.Length / size_sec;
            int la_sec = _data_buffer.Length % size_sec;
            Thread.Sleep(0);
            _state_programming = 1;
            Thread.Sleep(0);
            int counter_byte_buffer = 0;
            // The size is fetched again here. Sector copying uses this value, while the counts
            // above use size_sec.
            int size_usefull_data_in_sector = iGetSizeSector();

            // The array holds 32 bytes beyond one sector. Nothing here writes them, so they stay
            // zero and go to the driver with every sector.
            byte[] buffer_sector = new byte[size_usefull_data_in_sector + 32];
            //запись основных секторов
            _state_programming = 2;
            OnChangeStateProgrammingProc(0);
            int i1=0;
            // i1 is declared outside the loop so that afterwards it holds cnt_sec, the index for
            // the partial sector.
            for (; i1 < cnt_sec; i1++)
            {
                // counter_byte_buffer carries the read position across all sectors and on into the
                // remainder.
                for (int i2 = 0; i2 < size_usefull_data_in_sector; i2++)
                {
                    buffer_sector[i2] = _data_buffer[counter_byte_buffer];
                    counter_byte_buffer++;
                }
                iRet=iWriteSector(i1, buffer_sector, ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                    iRet = iCloseDevice(ref error_text);
                    if (iRet != 0)
                    {
                        OnSendErrorInfo(iRet, ref error_text);
                    }
                    _working_programm_thread = false;
                    return;
                }
                // Counts the sectors written so far. For the 1000-byte example it reports 25, 51 and
                // 76 after the three full sectors.
                OnChangeStateProgrammingProc(100 * ((i1 + 1) * size_sec) / _data_buffer.Length);
                Thread.Sleep(0);
            }
            //запись последнего сектора и, если надо, добиваем остаток FF
            if (la_sec != 0)
            {
                // For 232 leftover bytes, positions 0 to 231 get data and 232 to 255 get 0xFF,
                // overwriting what the previous full sector left there.
                for (int i3 = 0; i3 < la_sec; i3++)
                {
                    buffer_sector[i3] = _data_buffer[counter_byte_buffer];
                    counter_byte_buffer++;
                }
                for (int i4 = la_sec; i4 < size_usefull_data_in_sector; i4++)
                {
                    buffer_sector[i4] = 0xFF;
                }
                // Written as sector cnt_sec, for example sector 3 after full sectors 0 to 2.
                iRet = iWriteSector(i1, buffer_sector, ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                    iRet = iCloseDevice(ref error_text);
                    if (iRet != 0)
                    {
                        OnSendErrorInfo(iRet, ref error_text);
                    }
                    _working_programm_thread = false;
                    return;
                }
                Thread.Sleep(0);
            }
            // Reports 100% after all writes, because the last full-sector figure can fall short,
            // as 76 does in the example.
            OnChangeStateProgrammingProc(100);
            // верификация
            _state_programming = 3;
            // Verification gets the trimmed image length, and any nonzero result ends the run.
            iRet=iVerification(_data_buffer.Length, ref error_text);
            if (iRet != 0)
            {
                OnSendErrorInfo(iRet, ref error_text);
                iRet = iCloseDevice(ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                }
                _working_programm_thread = false;
                return;
            }
            OnChangeStateProgrammingProc(0);
            // Pauses 100 ms between verification and starting the program.
            Thread.Sleep(100);
            //запуск программы
            _state_programming = 4;
            iRet = iStartProgramm(ref error_text);
            if (iRet != 0)
            {
                OnSendErrorInfo(iRet, ref error_text);
                iRet = iCloseDevice(ref error_text);
                if (iRet != 0)
                {
                    OnSendErrorInfo(iRet, ref error_text);
                }
                _working_programm_thread = false;
                return;
            }
            //close device
            iRet = iCloseDevice(ref error_text);
            // After a successful start, only a close error is reported. The run still ends with
            // progress 0 and the flag cleared.
            if (iRet != 0)
            {
                OnSendErrorInfo(iRet, ref error_text);
            }
            Thread.Sleep(0);
            OnChangeStateProgrammingProc(0);
            // Clearing the flag last lets StartProgrammingDevice accept a new image.
            _working_programm_thread = false;
        }
        public bool StartProgrammingDevice(byte[] buffer)
        {
            // Returns true once the thread has started, not when programming succeeds. Returns
            // false for null, with no device found, or while a run is still active.
            IDevice device = _device;
            if (buffer == null || device == null) return false;
            if (!_working_programm_thread)
            {
                // Чем отличаются порты для добавления 32 для керомата 0 для Chip!Terminal
                _data_buffer = new byte[buffer.Length - device.StartOffset];
                // Copies the buffer without its first StartOffset bytes: a 1000-byte input with
                // offset 32 gives a 968-byte image.
                for (int i = 0; i < _data_buffer.Length; i++)
                {
                    _data_buffer[i] = buffer[i + device.StartOffset];
                }
                _state_programming = 0;
                _thread_programming = new Thread(new ThreadStart(ThreadProgrammingDevice));
                // The flag is set before Start so a call arriving while the thread starts sees a
                // run in progress.
                _working_programm_thread = true;
                _thread_programming.Start();
                return true;
            }
            return false;
        }
        #endregion
        #region "Свойства"
        //возвращает имя подключенного устройства
        public string Name
        {
            // Returns the driver's own name, or a fixed message when no device has been found.
            get { if (_device != null) return _device.Name; else return "Никаких устройств не обнаружено";}
        }
        #endregion
    }
}
