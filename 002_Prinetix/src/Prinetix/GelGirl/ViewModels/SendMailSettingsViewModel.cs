/*
 * Mails the gallery's active image. LoadSettings fills the SMTP server, port and sender from
 * config.xml, and To and Subject come from the bound form. Send writes the image to a TIFF in a
 * new temp folder, attaches it and hands the message to SmtpClient. Send reports every outcome
 * through StatusMessage as well as its return value, and removes the temp folder whether or not
 * sending succeeds. AttachmentName and AttachmentSize are computed from the active image on each
 * read, so UpdateAttachment must be called when that image changes.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Windows.Input;
using System.Xml.Linq;
using Prinetix.WPF.Framework.Patterns;
using SELVEZA.Image;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Sends the gallery's active image as a TIFF attachment to the address in To, through the SMTP server
    /// that SmtpServer and SmtpPort name.
    /// </summary>
    public class SendMailSettingsViewModel : ViewModelBase
    {
        private readonly GelManSystemViewModel _Owner;
        private string _To = string.Empty;
        private string _Subject = string.Empty;
        private string _StatusMessage = string.Empty;

        public SendMailSettingsViewModel(GelManSystemViewModel owner)
        {
            _Owner = owner;
        }

        /// <summary>
        /// Reads the mail server from config.xml's SendMail element (SmtpServer, SmtpPort, From); without the
        /// element mail is not set up.
        /// </summary>
        public void LoadSettings(string configFile)
        {
            XElement settings = XDocument.Load(configFile).Root.Element("SendMail");
            if (settings == null)
                return;
            SmtpServer = (string)settings.Attribute("SmtpServer");
            // When the SendMail element exists, SmtpPort must be present too: converting a missing
            // attribute to int throws, while the string conversions give null.
            SmtpPort = (int)settings.Attribute("SmtpPort");
            From = (string)settings.Attribute("From");
        }

        public string SmtpServer { get; set; }

        public int SmtpPort { get; set; }

        public string From { get; set; }

        public string To
        {
            get { return _To; }
            set
            {
                _To = value;
                OnPropertyChanged("To");
            }
        }

        public string Subject
        {
            get { return _Subject; }
            set
            {
                _Subject = value;
                OnPropertyChanged("Subject");
            }
        }

        public string StatusMessage
        {
            get { return _StatusMessage; }
            private set
            {
                _StatusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        private ImageViewModel Document
        {
            // Read anew on every access, so AttachmentName, AttachmentSize and SendCommand follow
            // whatever image is active at that moment.
            get { return _Owner.ImageGallerySELVEZA.ActiveDocument; }
        }

        private static string AttachmentFileName(ImageViewModel document)
        {
            // Keeps only the base name, so "gel.png" in any folder becomes "gel.tif".
            return Path.GetFileNameWithoutExtension(document.FileName) + ".tif";
        }

        public string AttachmentName
        {
            get { return Document == null ? string.Empty : AttachmentFileName(Document); }
        }

        /// <summary>The size of the image's pixels, in KB.</summary>
        public string AttachmentSize
        {
            // Widened to long before multiplying so large images don't overflow int. For example,
            // 1000 × 1000 pixels at 16 bits gives 16,000,000 bits; divided by 8 that is 2,000,000
            // bytes, and divided by 1024 it is 1953 after integer division, shown as "1,953 KB"
            // with the culture's group separator.
            get { return Document == null ? string.Empty : String.Format("{0:N0} KB", (long)Document.Width * Document.Height * Document.iImage.BitsPerPixel / 8 / 1024); }
        }

        /// <summary>Shows the attachment of the gallery's active image.</summary>
        public void UpdateAttachment()
        {
            OnPropertyChanged("AttachmentName");
            OnPropertyChanged("AttachmentSize");
        }

        /// <summary>
        /// Sends the image; false, with the reason in StatusMessage, when mail is not set up, there is no image,
        /// no recipient or the server refuses it.
        /// </summary>
        public bool Send(ImageViewModel document)
        {
            if (string.IsNullOrEmpty(SmtpServer))
            {
                StatusMessage = "Mail is not set up: config.xml has no SendMail server.";
                return false;
            }
            if (document == null || string.IsNullOrEmpty(_To.Trim()))
            {
                StatusMessage = "Select an image and enter a recipient.";
                return false;
            }
            // Each send gets its own GUID-named folder, so the attachment can keep the image's
            // file name without colliding with another file of that name in the temp directory.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string file = Path.Combine(folder, AttachmentFileName(document));
            try
            {
                Directory.CreateDirectory(folder);
                new ImageWriter().Save((IImage)document.iImage.Clone(), file, true);
                // Disposing the message also disposes its attachment, which releases the TIFF
                // before the finally block deletes the folder.
                using (MailMessage message = new MailMessage(From, _To.Trim(), _Subject, string.Empty))
                {
                    message.Attachments.Add(new Attachment(file));
                    new SmtpClient(SmtpServer, SmtpPort).Send(message);
                }
                StatusMessage = "The image was sent to " + _To.Trim() + ".";
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
                return false;
            }
            finally
            {
                // Runs on success and failure alike; the check covers a failure that happened
                // before CreateDirectory made the folder.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        public ICommand SendCommand
        {
            get { return new RelayCommand(param => Send(Document), param => Document != null); }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    To = string.Empty;
                    Subject = string.Empty;
                    StatusMessage = string.Empty;
                });
            }
        }
    }
}
