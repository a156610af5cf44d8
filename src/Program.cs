/*
 * Declares the driver contract that Device calls through its locking wrappers, and the entry point
 * that opens the main form.
 */
using System;
using System.Windows.Forms;

namespace SecurityProg
{
    //Объявим общий интерфейс для работы с керомотом
    public interface IDevice
    {
        /// <summary>
        /// Methods that take an error buffer and its length return 0 on success; otherwise Device
        /// decodes the buffer as the error text.
        /// </summary>
        int CreateDevice(int nport, byte[] ermsg, int length);
        int CloseDevice(byte[] ermsg, int length);
        int IsCreateDevice();
        int EnterInProgrammMode(byte[] text_error,int length);
        int GetSizeSector();
        int GetQuantitySectors();
        int WriteSector(int sector, byte[] data, byte[] text_error, int length);
        int Verification(int length_file, byte[] text_error, int length);
        int StartProgramm(byte[] text_error, int length);
        string Name { get; }
        /// <summary>
        /// The number of leading bytes of an input image that StartProgrammingDevice drops.
        /// </summary>
        int StartOffset { get; }
    }
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the main form closes.
            Application.Run(new Form1());
        }
    }
}
