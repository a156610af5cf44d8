/*
 * Wraps the CardBase.dll programmer library behind IDevice, so the code above it can drive this
 * device the same way as any other. Every public method passes its arguments to the matching
 * native export unchanged and returns the export's int as is. The byte[] and length pairs go to
 * the library exactly as the caller built them. Name and StartOffset are fixed values: StartOffset
 * 32 makes the first 32 bytes of a firmware image stay off the flash, so a 1032-byte image leaves
 * 1000 bytes to write.
 */
using System.Runtime.InteropServices;

namespace SecurityProg
{
    //Синий керомат на порту "CardBase USB to UART": все вызовы уходят в его библиотеку CardBase.dll
    class Device_CardBase : IDevice
    {
        /// <summary>
        /// One library name is shared by every import below. The runtime loads the DLL on the first
        /// call into it, not when the class is created.
        /// </summary>
        private const string DLL = "CardBase.dll";
        #region "Функции библиотеки керомата"
        /// <summary>
        /// EntryPoint binds to the export by name, which lets the private dll_ prefix keep the
        /// public names free for the IDevice members.
        /// </summary>
        [DllImport(DLL, EntryPoint = "CreateDevice")]
        private extern static int dll_CreateDevice(int nport, byte[] ermsg, int length);
        [DllImport(DLL, EntryPoint = "CloseDevice")]
        private extern static int dll_CloseDevice(byte[] ermsg, int length);
        [DllImport(DLL, EntryPoint = "IsCreateDevice")]
        private extern static int dll_IsCreateDevice();
        [DllImport(DLL, EntryPoint = "EnterInProgrammMode")]
        private extern static int dll_EnterInProgrammMode(byte[] text_error, int length);
        [DllImport(DLL, EntryPoint = "GetSizeSector")]
        private extern static int dll_GetSizeSector();
        [DllImport(DLL, EntryPoint = "GetQuantitySectors")]
        private extern static int dll_GetQuantitySectors();
        /// <summary>
        /// The data array is pinned and passed as a pointer to its first byte, so it must hold at
        /// least one sector.
        /// </summary>
        [DllImport(DLL, EntryPoint = "WriteSector")]
        private extern static int dll_WriteSector(int sector, byte[] data, byte[] text_error, int length);
        [DllImport(DLL, EntryPoint = "Verification")]
        private extern static int dll_Verification(int length_file, byte[] text_error, int length);
        [DllImport(DLL, EntryPoint = "StartProgramm")]
        private extern static int dll_StartProgramm(byte[] text_error, int length);
        #endregion
        /// <summary>
        /// Thin forwarders: nothing is checked or converted here, so a return code or failure comes
        /// straight from the native side.
        /// </summary>
        public int CreateDevice(int nport, byte[] ermsg, int length) { return dll_CreateDevice(nport, ermsg, length); }
        public int CloseDevice(byte[] ermsg, int length) { return dll_CloseDevice(ermsg, length); }
        public int IsCreateDevice() { return dll_IsCreateDevice(); }
        public int EnterInProgrammMode(byte[] text_error, int length) { return dll_EnterInProgrammMode(text_error, length); }
        public int GetSizeSector() { return dll_GetSizeSector(); }
        public int GetQuantitySectors() { return dll_GetQuantitySectors(); }
        public int WriteSector(int sector, byte[] data, byte[] text_error, int length) { return dll_WriteSector(sector, data, text_error, length); }
        public int Verification(int length_file, byte[] text_error, int length) { return dll_Verification(length_file, text_error, length); }
        public int StartProgramm(byte[] text_error, int length) { return dll_StartProgramm(text_error, length); }
        /// <summary>
        /// The main window shows this text as the device name, with the port appended once one is
        /// found.
        /// </summary>
        public string Name { get { return "Керомат"; } }
        //керомат пропускает первые 32 байта файла
        public int StartOffset { get { return 32; } }
    }
}
