/*
 * Main window: starts device detection when it loads and stops it when it closes. It shows the
 * found device and its COM port, and starts programming with the file the user picks. Device
 * raises its events on its own threads, so each handler queues the matching Show method onto the
 * window thread. Progress states index a five-name table.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SecurityProg
{
    public partial class Form1 : Form
    {
        //Объект для работы с подключенным устройством
        private Device _device = new Device();
        //Названия этапов программирования по номеру состояния (см. Device._state_programming)
        private string[] _state_names = { "Открытие устройства", "Чтение размера сектора", "Запись", "Верификация", "Запуск программы" };

        public Form1()
        {
            InitializeComponent();
            //События приходят из потоков Device, поэтому передаем их окну через BeginInvoke
            _device.ChangeDeviceConect = delegate (int nport) { BeginInvoke(new delegateChangeDeviceConect(ShowDeviceConect), nport); };
            _device.ChangeStateProgrammingProc += delegate (int state, int percent) { BeginInvoke(new delegateChangeStateProgrammingProc(ShowStateProgramming), state, percent); };
            _device.MakeError += delegate (int nerror, string error) { BeginInvoke(new delegateError(ShowError), nerror, error); };
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Detection starts here, not in the constructor. By Load the window handle exists, so
            // the BeginInvoke calls above have a target.
            _device.StartThreadFindConect();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops detection so no further reports are queued to a window that is going away.
            _device.StopThreadFindConect();
        }

        private void ShowDeviceConect(int nport)
        {
            // -1 means no device; Device.Name then holds its "nothing found" text. Port 5 gives
            // "Керомат (COM5)".
            if (nport == -1)
                labelStatus.Text = _device.Name;
            else
                labelStatus.Text = _device.Name + " (COM" + nport + ")";
            buttonProgramm.Enabled = nport != -1;
        }

        private void ShowStateProgramming(int state, int percent)
        {
            // state must be 0 to 4 to index the five names.
            labelState.Text = _state_names[state];
            // The percent must stay within the bar's default range of 0 to 100.
            progressBar.Value = percent;
        }

        private void ShowError(int nerror, string error)
        {
            MessageBox.Show(error, "Ошибка " + nerror, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void buttonProgramm_Click(object sender, EventArgs e)
        {
            if (openFileDialog.ShowDialog() != DialogResult.OK) return;
            // The whole file is read into memory first. A false result means an earlier run is
            // still going.
            if (!_device.StartProgrammingDevice(File.ReadAllBytes(openFileDialog.FileName)))
                MessageBox.Show("Программирование еще не закончено", Text);
        }
    }
}
