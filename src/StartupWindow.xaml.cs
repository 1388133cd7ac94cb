/*
 * Start-up dialog that lists serial ports found through WMI and lets the user choose a port, a
 * target address and a display language. It then either saves the port and address and closes with
 * true, or returns a file chosen through an open-file dialog. The Loaded handler applies any saved
 * culture, starts a background port scan and fills the language list. ConnectList gathers and
 * sorts the ports as PortSelectItem entries into CommLists, a public collection of the window,
 * which is set as its own DataContext. Changing the language saves the choice and restarts the
 * program so that the new culture takes effect from start-up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FCTerm3
{
    /// <summary>
    /// StartupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class StartupWindow : Window
    {
        public string SelectedFilePath { get; set; } = "";

        public ObservableCollection<PortSelectItem> CommLists { get; private set; } = 
            new ObservableCollection<PortSelectItem>();

        public StartupWindow()
        {
            InitializeComponent();
            
            Loaded += StartupWindow_Loaded;
        }

        /// <summary>
        /// 起動時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void StartupWindow_Loaded(object sender, RoutedEventArgs e)
        {

            string culture_code = Properties.Settings.Default.Culture;
            // A stored culture name is applied before the lists are filled; without one, the
            // process keeps its default culture.
            if (culture_code != "")
            {
                CultureResources.ChangeCulture(new System.Globalization.CultureInfo(culture_code));
            }
            
            // UpdateCom returns at once, and the port list is filled on a background task while
            // the rest of this handler runs.
            UpdateCom();

            DataContext = this;

            cmbTarget.SelectedIndex = Properties.Settings.Default.Address;


            // The first language entry has no CultureInfo and stands for following the OS setting;
            // one entry for each culture in CultureResources.Cultures follows it.
            comboBoxLanguage.Items.Add(CultureInfoItem.FromMessage(FCTerm3.Properties.Resources.MatchWithOS));

            foreach (var culture in CultureResources.Cultures)
            { 
                comboBoxLanguage.Items.Add(new CultureInfoItem(culture.Name)); 
            }

            comboBoxLanguage.SelectedIndex = 0;

            // Selects the entry whose culture name equals the saved one; the OS entry is skipped
            // because its Info is null, so index 0 stays selected when nothing matches.
            foreach (var item in comboBoxLanguage.Items)
            {
                var language = item as CultureInfoItem;
                if(language == null) continue;
                if(language.Info == null) continue;
                if(Properties.Settings.Default.Culture == language.Info.Name)
                {
                    this.comboBoxLanguage.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// 送信希望先CommoのリスからIDをを作る
        /// </summary>
        private void UpdateCom()
        {
            // The WMI query inside GetPorts runs off the UI thread so the window stays responsive,
            // and every change to CommLists, list and UpdateText is marshalled back with
            // Dispatcher.Invoke because those objects belong to the UI thread.
            Task.Run(
                () =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateText.Visibility = System.Windows.Visibility.Visible;
                        // The list is disabled while it is refilled, so no selection can be made
                        // from a half-built list.
                        list.IsEnabled = false;
                        CommLists.Clear();
                    });

                    List<PortSelectItem> lst = ConnectList.GetPorts();

                    int idx = 0;
                    foreach (var port in lst)
                    {
                        // Invoke is synchronous, so each port is in CommLists before its index is
                        // selected below, and idx is read before it is incremented.
                        this.Dispatcher.Invoke(() =>
                        {
                            CommLists.Add(port);
                        });

                        // The saved port is reselected by its position; for example, with ports
                        // COM1, COM3 and COM10 and a saved port of COM10, idx is 2.
                        if (Properties.Settings.Default.Port == port.Name)
                        {
                            list.Dispatcher.Invoke(
                                () => { list.SelectedIndex = idx; }
                                );
                        }

                        idx++;
                    }

                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateText.Visibility = System.Windows.Visibility.Hidden;
                        list.IsEnabled = true;
                    });
                });
        }

        /// <summary>
        /// OKボタンを押した時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // ExitChk shows an error and keeps the window open when no port is chosen; otherwise
            // it has already saved the choice.
            if (!ExitChk()) { return; }

            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// ファイル選択ボタンを押した時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void prmButton_Click(object sender, RoutedEventArgs e)
        {
            var dlgOpen = new Microsoft.Win32.OpenFileDialog();
            dlgOpen.Filter = Properties.Resources.MyFileFilter;
            
            var dlgResult = dlgOpen.ShowDialog();
            if (dlgResult == false)
            {
                return;
            }

            SelectedFilePath = dlgOpen.FileName;

            // Closes with true without calling ExitChk, so the file path is returned and the port
            // and address are not saved on this path.
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// 終了許可されているかどうかをチェックする
        /// </summary>
        /// <returns></returns>
        private bool ExitChk()
        {
            var selectValue = list.SelectedValue as PortSelectItem;

            if (selectValue == null)
            {
                MessageBox.Show(Properties.Resources.StartUpAppStartNg, 
                    Properties.Resources.Error,
                    MessageBoxButton.OK, MessageBoxImage.Error
                    );
                return false;
            }

            Properties.Settings.Default.Port = selectValue.Name;
            // The address is stored as the combo box index, which the Loaded handler uses to
            // restore the selection.
            Properties.Settings.Default.Address = (byte)cmbTarget.SelectedIndex;
            Properties.Settings.Default.Save();
            return true;
        }

        private void deviceManagerButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("devmgmt.msc");
        }

        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCom();
        }

        private void fwButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (list.SelectedIndex >= 0)
            {
                OnSelect(true);
            }
            else
            {
                OnSelect(false);
            }
        }

        private void OnSelect(bool en)
        {
            okButton.IsEnabled = en;
            fwButton.IsEnabled = en;
        }

        /// <summary>
        /// 言語変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void changeLanguageButton_Click(object sender, RoutedEventArgs e)
        {
            
            // 在訳する
            var culture = comboBoxLanguage.SelectedItem as CultureInfoItem;
            if(culture == null){
                Properties.Settings.Default.Culture = "";
            }
            else
            {
                // A null Info marks the follow-the-OS entry; clearing the stored culture name
                // makes the Loaded handler of the next start skip ChangeCulture.
                if (culture.Info == null)
                {
                    Properties.Settings.Default.Culture = "";
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;

                    // アプリケーションリソースを更新
                    CultureResources.ChangeCulture(CultureInfo.CurrentCulture);

                }
                else
                {
                    Properties.Settings.Default.Culture = culture.Info.Name;
                    Thread.CurrentThread.CurrentCulture = culture.Info;
                    Thread.CurrentThread.CurrentUICulture = culture.Info;

                    // アプリケーションリソースを更新
                    CultureResources.ChangeCulture(culture.Info);
                }
                Properties.Settings.Default.Save();
            }

            // 再起動
            Process.Start(Application.ResourceAssembly.Location);
            // A new instance has just been started from the program's own assembly file, and
            // shutting this one down leaves the saved culture to be applied by that instance's
            // Loaded handler.
            Application.Current.Shutdown();
        }
    }
    
    /// <summary>
    /// シリアルポートのリスト
    /// </summary>
    public class ConnectList
    {

        /// <summary>
        /// 送信先候補になるポートのリストを返す。
        /// </summary>
        /// <returns></returns>
        public static List<PortSelectItem> GetPorts()
        {
            List<PortSelectItem> rt = new List<PortSelectItem>();
            GetPortsAddPort(rt);

            // Port numbers are compared as integers after the three letters "COM", so COM3 sorts
            // before COM10, where a text sort would put COM10 first.
            rt.Sort((PortSelectItem a, PortSelectItem b) =>
            {
                var a1 = Convert.ToInt16(a.Name.Substring(3));
                var b1 = Convert.ToInt16(b.Name.Substring(3));


                if (a1 > b1)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            });

            return rt;
        }

        private static void GetPortsAddPort(List<PortSelectItem> lst)
        {
            // Matches COM followed by one to three digits with no leading zero; for example, a
            // device named "USB Serial Port (COM12)" yields Name COM12 and the full device name as
            // Message.
            var portName = new System.Text.RegularExpressions.Regex("(COM[1-9][0-9]?[0-9]?)");

            using (var myMC = new System.Management.ManagementClass("Win32_PnPEntity"))
            using (var myMOC = myMC.GetInstances())
            {
                foreach (System.Management.ManagementObject myMO in myMOC)
                {
                    // Each WMI object is disposed once its name has been read.
                    using (myMO)
                    {
                        object captionO = myMO.GetPropertyValue("Name");
                        // Devices with no Name value, or whose name holds no COM port, are
                        // skipped.
                        if (captionO != null)
                        {
                            string caption = captionO.ToString();
                            if (portName.IsMatch(caption))
                            {
                                var pmatch = portName.Match(caption);
                                string cp = pmatch.Value;
                                lst.Add(new PortSelectItem(cp, caption));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// ポートの候補アイテム
    /// </summary>
    public class PortSelectItem
    {
        public string Name { get; set; } = "";

        public string Message { get; set; } = "";

        /// <summary>
        /// 引数なしコンストラクタ
        /// </summary>
        public PortSelectItem() { }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="n">表示するシリアルポート名</param>
        /// <param name="message">メッセージ</param>
        public PortSelectItem(string n, string message = "")
        {
            // A call with a single argument binds to the one-parameter overload below rather than
            // this one; both leave Message empty.
            Name = n;
            Message = message;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="n">表示するシリアルポート名</param>
        public PortSelectItem(string n)
        {
            Name = n;
            Message = "";
        }

        public override string ToString()
        {
            // The name is what a list shows for an item when no template formats it.
            return Name;
        }
    }



    /// <summary>
    /// Entry in the language combo box; Info is null only for entries built by FromMessage, which
    /// stand for following the OS.
    /// </summary>
    internal class CultureInfoItem
    {
        public CultureInfoItem()
        {
        }

        public CultureInfoItem(string code)
        {
            Info = new CultureInfo(code);
            Display = Info.DisplayName;
        }

        public static CultureInfoItem FromMessage(string txt)
        {
            return new CultureInfoItem() { Info = null, Display = txt };
        }

        public CultureInfo Info { get; private set; }
        public String Display { get; private set; }
    }
}
