/*
 * Holds row classes for lists. AdditionRow is editable and raises PropertyChanged in every setter
 * so bound controls refresh. AttachmentRow is a read-only copy of attachment metadata with
 * formatted size and date.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace FAR.App
{
    public class AdditionRow : INotifyPropertyChanged
    {
        private DateTime? _date; public DateTime? Date { get => _date; set { _date = value; OnChanged("Date"); } }
        /// <summary>
        /// The amount is kept as the text the user typed; it is not parsed here.
        /// </summary>
        private string _amountText = ""; public string AmountText { get => _amountText; set { _amountText = value; OnChanged("AmountText"); } }
        private string _vendor;  public string Vendor  { get => _vendor;  set { _vendor  = value; OnChanged("Vendor");  } }
        private string _invoiceNo; public string InvoiceNo { get => _invoiceNo; set { _invoiceNo = value; OnChanged("InvoiceNo"); } }
        private string _details; public string Details { get => _details; set { _details = value; OnChanged("Details"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>Row for the asset-attachments list.</summary>
    public class AttachmentRow
    {
        public int Id { get; }
        public string FileName { get; }
        public long SizeBytes { get; }
        public DateTime CreatedUtc { get; }
        /// <summary>
        /// Values of 1,048,576 bytes and up are shown in MB, smaller ones in KB: 1,572,864 gives
        /// "1.5 MB" and 2,048 gives "2 KB".
        /// </summary>
        public string SizeDisplay => SizeBytes >= 1_048_576
            ? $"{SizeBytes / 1024.0 / 1024.0:0.#} MB"
            : $"{SizeBytes / 1024.0:0.#} KB";
        /// <summary>
        /// Converted to local time first, so the shown day can differ from the UTC day.
        /// </summary>
        public string CreatedDisplay => CreatedUtc.ToLocalTime().ToString("dd-MMM-yyyy");

        public AttachmentRow(FAR.Core.Services.AssetAttachmentMeta m)
        {
            Id = m.Id;
            FileName = m.FileName;
            SizeBytes = m.SizeBytes;
            CreatedUtc = m.CreatedUtc;
        }
    }
}
