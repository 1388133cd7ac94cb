using DataSetting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace FCTerm3
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// グラフに残す点の数
        /// </summary>
        private const int GraphPoints = 500;

        private readonly DriverInterface driver = new D5180Driver();

        /// <summary>
        /// 表示しているパラメータ
        /// </summary>
        private ParameterContext parameters;

        /// <summary>
        /// The monitor polls the drive on this timer while the port stays open.
        /// </summary>
        private readonly DispatcherTimer monitorTimer = new DispatcherTimer();
        private readonly Stopwatch monitorClock = new Stopwatch();
        private readonly List<PointItem> points = new List<PointItem>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Title = String.Format("FCTerm3 - {0} {1}", driver.DriverName, driver.DriverVersion);
            monitorTimer.Interval = TimeSpan.FromMilliseconds(200);
            monitorTimer.Tick += monitorTimer_Tick;
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// 起動時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var startup = new StartupWindow();
            // Closed without OK or a file: the program ends.
            if (startup.ShowDialog() != true)
            {
                Close();
                return;
            }

            if (startup.SelectedFilePath != "")
            {
                LoadFile(startup.SelectedFilePath);
            }
            else
            {
                // Connected to a drive: its own values are read into the parameter table.
                LoadFile(Global.ExecPath() + "Parameter.xml");
                if (parameters != null && Try(() => driver.Init(parameters)))
                {
                    ShowParameters();
                }
            }
        }

        /// <summary>
        /// パラメータファイルを読み込んで表示する
        /// </summary>
        private void LoadFile(string path)
        {
            if (Try(() => parameters = ParameterContext.Load(path)))
            {
                ShowParameters();
            }
        }

        private void ShowParameters()
        {
            parameterGrid.ItemsSource = parameters.Attributes;
            parameterGrid.Items.Refresh();
        }

        /// <summary>
        /// Runs a call to the driver or a file; a failure is shown as a message.
        /// </summary>
        /// <returns>true when the call succeeded</returns>
        private bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void readButton_Click(object sender, RoutedEventArgs e)
        {
            if (Try(() => driver.Read(parameters)))
            {
                ShowParameters();
            }
        }

        private void writeButton_Click(object sender, RoutedEventArgs e)
        {
            parameterGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            Try(() => driver.Write(parameters));
        }

        /// <summary>
        /// モニタの開始と停止
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void monitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (monitorButton.IsChecked == true)
            {
                if (!Try(() => driver.BeginGraph()))
                {
                    monitorButton.IsChecked = false;
                    return;
                }
                points.Clear();
                monitorClock.Restart();
                monitorTimer.Start();
                SetMonitoring(true);
            }
            else
            {
                StopMonitor();
            }
        }

        private void StopMonitor()
        {
            monitorTimer.Stop();
            monitorButton.IsChecked = false;
            driver.EndGraph();
            SetMonitoring(false);
        }

        /// <summary>
        /// Read and Write need the port that the monitor holds open, so they wait until it stops.
        /// </summary>
        private void SetMonitoring(bool on)
        {
            readButton.IsEnabled = !on;
            writeButton.IsEnabled = !on;
            resetButton.IsEnabled = on && driver.IsResetable;
            positionResetButton.IsEnabled = on;
        }

        private void monitorTimer_Tick(object sender, EventArgs e)
        {
            // Stopped while the drive is asked, so that an error's message box is shown once.
            monitorTimer.Stop();
            var val = new ValueReadContext();
            if (!Try(() =>
            {
                points.Add(driver.Graph(monitorClock.ElapsedMilliseconds));
                driver.ValueRead(val);
            }))
            {
                StopMonitor();
                return;
            }

            if (points.Count > GraphPoints)
            {
                points.RemoveAt(0);
            }
            commandLine.Points = Plot(p => p.CommandPosition);
            encoderLine.Points = Plot(p => p.EncoderPosition);
            monitorText.Text = String.Format("Command {0}  Encoder {1}  Diff {2}  Temperature {3}  {4}",
                val.CommandPosition, val.EncoderPosition, val.Diff, val.Temperature, val.AlertMessage);
            monitorTimer.Start();
        }

        /// <summary>
        /// Both lines share one scale: the time across the canvas, the positions between the lowest
        /// and the highest of either line.
        /// </summary>
        private PointCollection Plot(Func<PointItem, int> position)
        {
            long start = points[0].Time;
            double span = Math.Max(1, points[points.Count - 1].Time - start);
            double low = points.Min(p => Math.Min(p.CommandPosition, p.EncoderPosition));
            double range = Math.Max(1, points.Max(p => Math.Max(p.CommandPosition, p.EncoderPosition)) - low);

            var plot = new PointCollection();
            foreach (PointItem p in points)
            {
                plot.Add(new Point((p.Time - start) * graphCanvas.ActualWidth / span,
                    graphCanvas.ActualHeight * (1 - (position(p) - low) / range)));
            }
            return plot;
        }

        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            Try(() => driver.Reset());
        }

        private void positionResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (Try(() => driver.PositionReset()))
            {
                points.Clear();
            }
        }

        /// <summary>
        /// 設定画面を開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void settingButton_Click(object sender, RoutedEventArgs e)
        {
            var setting = new SettingWindow() { Owner = this, StartUp = true };
            setting.ShowDialog();
            if (setting.DialogResult == MessageBoxResult.OK && setting.selected_file != null)
            {
                LoadFile(setting.selected_file);
            }
        }

        private void aboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutDlg() { Owner = this }.ShowDialog();
        }
    }
}
