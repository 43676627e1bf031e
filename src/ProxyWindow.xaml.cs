/*
 * Parses pasted text, one proxy per line, into ProxyEntity objects, appends them to
 * MainWindow.Proxies, then closes. The constructor focuses the box and selects its text, so
 * pasting replaces it.
 */
using FendeZo.Proxy.Tester.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace FendeZo.Proxy.Tester;

/// <summary>
/// Interaction logic for ProxyWindow.xaml
/// </summary>
public partial class ProxyWindow : Window
{
    public ProxyWindow()
    {
        InitializeComponent();

        ProxyBox.Focus();
        ProxyBox.SelectAll();
    }

    private void ImportProxies_Click(object sender, RoutedEventArgs e)
    {
        // Lines are split only on "\r\n", and empty lines are skipped below.
        foreach (var proxy in ProxyBox.Text.Split("\r\n"))
        {
            var s = proxy.Split(':');

            if (!string.IsNullOrEmpty(proxy))
            {
                // Two fields give ip:port and four give ip:port:user:pass; any other count, such
                // as "h:80:u", is dropped without notice. Duplicates are not checked, so the same
                // line twice adds two rows.
                if (s.Length == 2 || s.Length == 4)
                {
                    ProxyEntity proxyEntity = new ProxyEntity();

                    if (s.Length == 2)
                        proxyEntity = new ProxyEntity() { IP = s[0], Port = s[1] };

                    if (s.Length == 4)
                        proxyEntity = new ProxyEntity() { IP = s[0], Port = s[1], Username = s[2], Password = s[3] };

                    MainWindow.Proxies.Add(proxyEntity);
                }
            }
        }

        this.Close();
    }
}
