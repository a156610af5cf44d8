/*
 * Drives Device through its files in the working directory. ports.txt lists the ports, and
 * COM5.bin receives what is written to COM5. Event reports land in blocking queues, which the
 * tests read with a 10-second wait. Tests run one at a time because they share these files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurityProg.Tests
{
    // Device and Form1 as the program joins them, over the stand-ins: ports.txt and COM5.bin in the
    // working directory. An unrelated port comes first, as on a real machine.
    public class Tests : IDisposable
    {
        /// <summary>
        /// Tab separates port and description. The first line is an unrelated port that detection
        /// must pass over.
        /// </summary>
        private const string CardBaseOnCom5 = "COM1\tCommunications Port\nCOM5\tCardBase USB to UART\n";
        private readonly Device _device = new Device();
        /// <summary>
        /// The three queues collect port changes, [state, percent] pairs and error texts in the
        /// order they arrive.
        /// </summary>
        private readonly BlockingCollection<int> _ports = new BlockingCollection<int>();
        private readonly BlockingCollection<int[]> _states = new BlockingCollection<int[]>();
        private readonly BlockingCollection<string> _errors = new BlockingCollection<string>();

        public Tests()
        {
            // Removes output from an earlier test so the file comparison sees only this run.
            File.Delete("COM5.bin");
            _device.ChangeDeviceConect = _ports.Add;
            _device.ChangeStateProgrammingProc += (state, percent) => _states.Add(new[] { state, percent });
            _device.MakeError += (nerror, error) => _errors.Add(error);
        }

        public void Dispose()
        {
            // Detection is stopped before the port list is removed, so a later test starts from no
            // ports.
            _device.StopThreadFindConect();
            File.Delete("ports.txt");
        }

        private static T Next<T>(BlockingCollection<T> reports)
        {
            T report;
            // Fails instead of hanging when an expected report never comes.
            Assert.True(reports.TryTake(out report, 10000), "no report within 10 s");
            return report;
        }

        // The port list is rewritten in place, so a pass can read it half written: wait for the port.
        private void Plug(string ports, int port)
        {
            File.WriteAllText("ports.txt", ports);
            _device.StartThreadFindConect();
            // Skips -1 and other ports reported while the file was partly written.
            while (Next(_ports) != port) { }
        }

        // Reports up to the last one of a run, which is sent in state 4.
        private int[][] Run(byte[] image)
        {
            Assert.True(_device.StartProgrammingDevice(image));
            var states = new List<int[]>();
            // Collects reports through the first one in state 4.
            do states.Add(Next(_states)); while (states.Last()[0] != 4);
            return states.ToArray();
        }

        private static byte[] Image(int length)
        {
            var image = new byte[length];
            // Seeding with the length makes each image the same on every run.
            new Random(length).NextBytes(image);
            return image;
        }

        [Fact]
        public void DetectsTheDeviceOfThePortList()
        {
            Plug(CardBaseOnCom5, 5);
            Assert.Equal("Керомат", _device.Name);
            Plug("COM1\tCommunications Port\nCOM7\tVT USB Port\n", 7);
            Assert.Equal("Chip!Terminal", _device.Name);
            File.Delete("ports.txt");
            Assert.Equal(-1, Next(_ports));
            Assert.Equal("Никаких устройств не обнаружено", _device.Name);
        }

        [Fact]
        public void ProgramsTheImageLessItsHeaderPaddingTheLastSector()
        {
            Plug(CardBaseOnCom5, 5);
            byte[] image = Image(32 + 1000);
            int[][] states = Run(image);
            Assert.Empty(_errors);
            // After the 32-byte header, 1000 bytes remain. That is 3 full 256-byte sectors plus
            // 232 bytes, so the last sector gets 24 bytes of 0xFF.
            Assert.Equal(image.Skip(32).Concat(Enumerable.Repeat((byte)0xFF, 24)), File.ReadAllBytes("COM5.bin"));
            // open, programming mode, then the percent after each sector; verified; started
            Assert.Equal(new[] { new[] { 0, 0 }, new[] { 0, 0 }, new[] { 2, 0 }, new[] { 2, 25 }, new[] { 2, 51 },
                new[] { 2, 76 }, new[] { 2, 100 }, new[] { 3, 0 }, new[] { 4, 0 } }, states);
        }

        [Fact]
        public void ReportsTheDevicesMessageForAnImageBiggerThanTheFlashAndRunsAgain()
        {
            Plug(CardBaseOnCom5, 5);
            // 65537 bytes after the header need 257 sectors. Index 256 lies past the 256 sectors
            // the device reports.
            Assert.True(_device.StartProgrammingDevice(Image(32 + 256 * 256 + 1)));
            Assert.Equal("Сектор 256 за пределами памяти устройства", Next(_errors));
            // Retries until the failed run has ended and a new one is accepted.
            while (!_device.StartProgrammingDevice(Image(32 + 256))) { }
            do { } while (Next(_states)[0] != 4);
            Assert.Empty(_errors);
        }

        [Fact]
        public void WithNoDeviceFoundAWrapperReturnsMinusOneAndProgrammingDoesNotStart()
        {
            string error = "";
            // 288 is the 32-byte header plus one 256-byte sector. With no port found, the wrapper
            // gives -1.
            Assert.Equal(-1, _device.iWriteSector(0, new byte[288], ref error));
            Assert.False(_device.StartProgrammingDevice(new byte[32 + 256]));
        }

        [Fact]
        public void MainWindowShowsTheConnectedDeviceAndItsPort()
        {
            File.WriteAllText("ports.txt", CardBaseOnCom5);
            var form = new Form1();
            form.Show();
            try
            {
                // The label is found by its designer name, searching nested controls too.
                Control status = form.Controls.Find("labelStatus", true)[0];
                DateTime timeout = DateTime.Now.AddSeconds(10);
                while (status.Text != "Керомат (COM5)" && DateTime.Now < timeout) Application.DoEvents();
                Assert.Equal("Керомат (COM5)", status.Text);
                Assert.True(form.Controls.Find("buttonProgramm", true)[0].Enabled);
            }
            finally
            {
                // Closing runs FormClosing, which stops detection.
                form.Close();
            }
        }
    }
}
