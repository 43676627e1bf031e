/*
 * Shows a shared list of proxies in a grid and tests each untested one by running curl through it
 * against the URL typed in the window, on a background task. ProxyWindow fills the static Proxies
 * collection, and StartTask takes the entries whose Status is empty. For each entry it launches
 * curl, times the call, writes Status and Speed back, and refreshes the grid through the
 * dispatcher. One button starts and stops a run, using _isRunning and a cancellation source that
 * each start replaces. Export appends the OK entries to a text file in the same colon format that
 * the import reads.
 */
using Microsoft.Win32;
using FendeZo.Proxy.Tester.Models;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.IO;

namespace FendeZo.Proxy.Tester;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Static so ProxyWindow can add to it directly. Items have no change notification, so edits to
    /// Status and Speed appear only after the Items.Refresh call in the test loop.
    /// </summary>
    public static ObservableCollection<ProxyEntity> Proxies = new ObservableCollection<ProxyEntity>();
    private System.Net.Http.HttpClient _client;
    private System.Net.Http.HttpClientHandler _handler;
    /// <summary>
    /// Each StartTask replaces this source, and the click handler cancels whichever one is current
    /// at that moment.
    /// </summary>
    static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    static CancellationToken cancellationToken = cancellationTokenSource.Token;
    private bool _isRunning = false;

    public MainWindow()
    {
        InitializeComponent();

        ProxyList.ItemsSource = Proxies;
        _client = new System.Net.Http.HttpClient();
    }

    private void ImportProxies_Click(object sender, RoutedEventArgs e)
    {
        ProxyWindow proxyWindow = new ProxyWindow();
        proxyWindow.Show();
    }

    /// <summary>
    /// Stopping only requests cancellation. The loop checks for it before each proxy, so a curl
    /// call already running finishes first, and the label resets only then.
    /// </summary>
    private void TestProxies_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning)
        {
            cancellationTokenSource.Cancel();
            _isRunning = false;
            return;
        }
        _isRunning = true;
        TestProxies.Content = "STOP";
        StartTask();
    }

    private void StartTask()
    {
        cancellationTokenSource = new CancellationTokenSource();
        cancellationToken = cancellationTokenSource.Token;
        // The run keeps its own source: after a stop and a new start, it neither reads nor cancels
        // the new run's token, and leaves the button and _isRunning to the new run.
        CancellationTokenSource tokenSource = cancellationTokenSource;
        // Taken on the UI thread: an import or remove during the run must not change the list
        // that the background task walks through.
        var pending = Proxies.Where(x => string.IsNullOrEmpty(x.Status)).ToList();
        Task.Run(() => {

            // The loop walks a snapshot taken on the UI thread, so entries imported during a run
            // wait for the next run.
            foreach (ProxyEntity proxy in pending)
            {
                if (tokenSource.IsCancellationRequested)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only the current run resets the label, so a stopped run that ends after
                        // a new start leaves "STOP" in place.
                        if (tokenSource == cancellationTokenSource)
                            TestProxies.Content = "TEST PROXIES";
                    });

                    return;
                }

                var url = "";
                // TargetUrl is read on the UI thread for every proxy, so editing the box during a
                // run changes the target for the proxies that follow.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    url = TargetUrl.Text;
                });

                try
                {
                    // The time runs from process start until stdout closes, so it includes curl's
                    // startup and the full response; 850 ms elapsed is shown as "850ms".
                    Stopwatch sw = Stopwatch.StartNew();

                    using (Process p = Process.Start(BuildProcessInfo(proxy, url)))
                    {
                        string output = p.StandardOutput.ReadToEnd();

                        sw.Stop();

                        proxy.Speed = sw.ElapsedMilliseconds.ToString() + "ms";
                        proxy.Status = "OK";
                        p.WaitForExit();

                        // A nonzero exit code or output containing "curl: " overwrites the OK set
                        // above and clears the speed. Only stdout is redirected.
                        if (p.ExitCode != 0 || output.Contains("curl: "))
                        {
                            proxy.Status = "FAILURE";
                            proxy.Speed = "";
                        }
                    }
                }
                catch
                {
                    // Any exception, such as curl.exe failing to start, marks the proxy failed
                    // instead of ending the loop.
                    proxy.Status = "FAILURE";
                    proxy.Speed = "";
                }
                finally
                {
                    // Runs on success and on failure, so every tested row is redrawn and scrolled
                    // into view.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProxyList.Items.Refresh();
                        ProxyList.ScrollIntoView(proxy);
                    });
                }
            }

            tokenSource.Cancel();

            if (!tokenSource.IsCancellationRequested)
                StartTask();
            else if (tokenSource == cancellationTokenSource)
            {
                _isRunning = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    TestProxies.Content = "TEST PROXIES";
                });
            }

        }, cancellationToken);
    }

    private ProcessStartInfo BuildProcessInfo(ProxyEntity proxy, string url)
    {
        ProcessStartInfo start = new ProcessStartInfo();

        start.FileName = "curl.exe";
        start.RedirectStandardOutput = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;

        start.ArgumentList.Add("-x");
        if (string.IsNullOrEmpty(proxy.Username))
            start.ArgumentList.Add($"http://{proxy.IP}:{proxy.Port}");
        else
            start.ArgumentList.Add($"http://{proxy.Username}:{proxy.Password}@{proxy.IP}:{proxy.Port}");
        start.ArgumentList.Add("--url");
        start.ArgumentList.Add(url);

        return start;
    }

    private void RemoveProxies_Click(object sender, RoutedEventArgs e)
    {
        // Removes every entry whatever its status. A run in progress keeps working on its own
        // snapshot.
        Proxies.Clear();
    }

    private void ExportProxies_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new SaveFileDialog();
        dialog.FileName = "working_proxies";
        dialog.DefaultExt = ".txt";
        dialog.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";

        bool? result = dialog.ShowDialog();

        // ShowDialog returns true only when the user confirms, so a cancelled dialog writes
        // nothing.
        if (!(bool)result)
            return;
        // The true argument opens the file for append, so choosing an existing file adds lines to
        // its end.
        using (StreamWriter sw = new StreamWriter(dialog.FileName, true))
        {

            // Untested and failed entries are skipped. Lines come out as ip:port or
            // ip:port:user:pass, which ProxyWindow can read back in.
            foreach (ProxyEntity proxy in Proxies.Where(x => x.Status == "OK"))
            {
                if (string.IsNullOrEmpty(proxy.Username))
                    sw.WriteLine(proxy.IP + ":" + proxy.Port);

                else
                    sw.WriteLine($"{proxy.IP}:{proxy.Port}:{proxy.Username}:{proxy.Password}");
            }
        }
    }

    private void ProxyList_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Each generated column is headed by its property name in upper case, so Speed becomes
        // "SPEED".
        e.Column.Header = e.PropertyName.ToUpper();
    }

    private void Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // With UseShellExecute set, the address opens in the shell's default handler.
        var ps = new ProcessStartInfo("https://vendor.example")
        {
            UseShellExecute = true
        };

        Process.Start(ps);
    }
}
