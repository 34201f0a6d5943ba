/*
 * Lists audit log entries newest first, read from the session's context on construction and again
 * on each Refresh.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using FAR.Core.Domain;

namespace FAR.App
{
    public partial class AuditWindow : Window
    {
        private readonly ClientSession _session;

        public AuditWindow(ClientSession session)
        {
            InitializeComponent();
            _session = session;
            // Refresh_Click uses neither argument, so passing nulls is enough.
            Refresh_Click(null, null);
        }

        private void Refresh_Click(object s, RoutedEventArgs e)
        {
            var logs = _session.Ctx.AuditLogs.OrderByDescending(l => l.TimestampUtc).ToList();
            AuditGrid.ItemsSource = logs;
        }

        private void Close_Click(object s, RoutedEventArgs e) => Close();
    }
}
