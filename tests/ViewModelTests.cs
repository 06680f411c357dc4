/*
 * Drives the shared view models against real files and a local socket. The shipped config folder
 * next to the test assembly supplies user.xml and config.xml, and is copied wholesale in the
 * first-start test. Gray reuses SelvezaImageTests.Gradient to build one-row 16-bit images with
 * chosen values. The mail test serves SMTP from ServeOneMessage on a background thread and reads
 * the captured conversation after joining that thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Prinetix.GelGirl.ViewModels;
using SELVEZA.Image;
using SELVEZA.Image.Operations;
using Xunit;

namespace Prinetix.Tests
{
    /// <summary>
    /// The view-model code the editions share that loads under Mono (the edition W executable's): users, the
    /// gallery's documents and their rendering, send mail and the first start's configuration.
    /// </summary>
    public class ViewModelTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "vm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This folder holds the config files the application ships with, copied beside the test
        /// assembly.
        /// </summary>
        static readonly string Shipped = Path.Combine(Path.GetDirectoryName(typeof(ViewModelTests).Assembly.Location), "config");

        public ViewModelTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Builds a one-row image from the given values. MaxValue is set to 60000 so that display
        /// scaling works against 60000 and not the full 16-bit range.
        /// </summary>
        static IImage Gray(params int[] pixels)
        {
            IImage image = SelvezaImageTests.Gradient(pixels.Length, 1, 16, 0);
            for (int c = 0; c < pixels.Length; c++)
                ((ImageData)image.Data).SetData(pixels[c], 0, c);
            image.Data.MaxValue = 60000;
            return image;
        }

        [Fact]
        public void LoginChecksThePasswordHashInUserXml()
        {
            var users = new UserSettingsViewModel(null);
            users.Load(Path.Combine(Shipped, "user.xml"));
            // the shipped admin keeps the installation's placeholder, which no password matches
            Assert.False(users.Login("admin", "<DEFAULT_ADMIN_PASSWORD_HASH>"));

            string path = Path.Combine(_dir, "user.xml");
            new XDocument(new XElement("Users", new XElement("User", new XElement("Name", "Anna"), new XElement("FullName", "Anna Lee"),
                new XElement("PasswordHash", UserSettingsViewModel.HashPassword("gel"))))).Save(path);
            users.Load(path);
            // A password in the wrong case fails, and the failure sets ErrorMessage.
            Assert.False(users.Login("anna", "Gel"));
            Assert.Equal("The user name or password is incorrect.", users.ErrorMessage);
            Assert.False(users.Login("bob", "gel"));
            // The name is matched ignoring case and the leading space, and the profile returns the
            // stored spelling "Anna". Success clears the message left by the earlier failure.
            UserProfile anna = users.Authenticate(" ANNA", "gel");
            Assert.Equal(new object[] { "Anna", "Anna Lee", false }, new object[] { anna.UserName, anna.FullName, anna.IsAutoSaveEnabled });
            Assert.Equal("", users.ErrorMessage);

            // a password reset stores the new hash in user.xml
            users.ChangePassword("Anna", "blot");
            // Reloading from disk proves the new hash was written to the file and not only held in
            // memory.
            users.Load(path);
            Assert.Null(users.Authenticate("Anna", "gel"));
            Assert.NotNull(users.Authenticate("Anna", "blot"));
        }

        [Fact]
        public void GalleryOpensActivatesAndClosesDocuments()
        {
            var gallery = new MainWindowViewModel(null);
            int changes = 0;
            gallery.ActiveDocumentChanged += (sender, e) => changes++;
            // A document with no name gets "Image1".
            ImageViewModel first = gallery.NewFile(Gray(1, 2), "");
            IImage named = Gray(3, 4);
            named.FileName = @"C:\Images\Gel_01-02.tif";
            // The name joins the acquire stamp to the file name without folder or extension. Each
            // new document becomes the active one and raises ActiveDocumentChanged, which gives 2
            // changes.
            ImageViewModel second = gallery.NewImage("Anna Lee", named, "12132026 1730");
            Assert.Equal(new object[] { 2, second, 2, "Image1", "12132026 1730_Gel_01-02", "Anna Lee" },
                new object[] { gallery.NumberOfDocuments, gallery.ActiveDocument, changes, first.Text, second.Text, second.AcquireState.User });

            var pane = new OpenImagesPaneViewModel(gallery);
            pane.ActiveDocument = first;
            // Closing through the pane removes its active document from the gallery, and the
            // remaining one becomes active.
            pane.CloseSelected();
            Assert.Equal(new object[] { 1, second }, new object[] { gallery.NumberOfDocuments, gallery.ActiveDocument });
            gallery.CloseAllFiles(false);
            Assert.Equal(0, gallery.NumberOfDocuments);
            // Once every document is closed, the pane has no active document.
            Assert.Null(pane.ActiveDocument);
        }

        [Fact]
        public void DisplayRenderingFollowsTheAcquireState()
        {
            var render = new UpdateImage();
            var state = new AcquireState();
            // The image is grey, so each pixel's red equals its green and blue.
            Func<Bitmap, int[]> reds = bitmap => new int[] { bitmap.GetPixel(0, 0).R, bitmap.GetPixel(1, 0).R, bitmap.GetPixel(2, 0).R };
            IImage image = Gray(15000, 30000, 60000);
            // Each value is scaled against 60000 and rounded down: 15000 gives 63.75, shown as 63,
            // and 30000 gives 127.5, shown as 127.
            Assert.Equal(new[] { 63, 127, 255 }, reds(render.UpdateDisplayImage(image, state)));
            state.NegativeDisplay = true;
            // A negative display shows 255 minus the normal value.
            Assert.Equal(new[] { 192, 128, 0 }, reds(render.UpdateDisplayImage(image, state)));
            state.NegativeDisplay = false;
            // live frames carry a display gamma: mid-grey 0.5 shows as 0.5^(1/2.2)
            Assert.Equal(186, reds(render.UpdateDisplayImage(image, new AcquireState { GammaValue = "2.2" }))[1]);
            state.AutoContrast = true;
            // Auto contrast maps the lowest pixel (15000) to 0 and the highest (60000) to 255, so
            // 30000 gives 15000 / 45000 * 255 = 85.
            Assert.Equal(new[] { 0, 85, 255 }, reds(render.UpdateDisplayImage(image, state)));
            state.SaturationEnabled = true;
            Color saturated = render.UpdateDisplayImage(image, state).GetPixel(2, 0);
            // With saturation on, the brightest pixel is shown as pure red.
            Assert.Equal(new[] { 255, 0, 0 }, new int[] { saturated.R, saturated.G, saturated.B });

            IImage rgb = CompositeImage.Create(Gray(60000), Gray(30000), Gray(0));
            Color composite = render.UpdateDisplayImage(rgb, new AcquireState()).GetPixel(0, 0);
            Color green = render.UpdateDisplayImage(rgb, new AcquireState(), "Green").GetPixel(0, 0);
            // The composite is scaled against 65535: 60000 gives 233 and 30000 gives 116. Showing
            // only the green channel draws its 116 as grey.
            Assert.Equal(new[] { 233, 116, 0, 116, 116, 116 }, new int[] { composite.B, composite.G, composite.R, green.R, green.G, green.B });
        }

        [Fact]
        public void SendMailDeliversTheImageToTheConfiguredServer()
        {
            // Port 0 lets the operating system choose a free port, which is read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string received = null;
            var sink = new Thread(() => received = ServeOneMessage(listener));
            sink.Start();

            var mail = new SendMailSettingsViewModel(null);
            mail.LoadSettings(Path.Combine(Shipped, "config.xml"));
            Assert.Equal(new object[] { "localhost", 25 }, new object[] { mail.SmtpServer, mail.SmtpPort });
            mail.SmtpServer = "127.0.0.1";
            mail.SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // With no document and no recipient yet, Send returns false. The sink keeps waiting
            // for the later send.
            Assert.False(mail.Send(null));
            mail.To = "lab@example.org";
            mail.Subject = "Gel 7";
            IImage image = Gray(100, 200);
            image.FileName = "/data/Gel 7.tif";
            // StatusMessage is the assert message, so a failed send shows its reason.
            Assert.True(mail.Send(new MainWindowViewModel(null).NewFile(image, "")), mail.StatusMessage);
            // The timeout makes the test fail instead of hanging if the client never quits.
            Assert.True(sink.Join(10000));
            listener.Stop();
            Assert.Contains("RCPT TO:<lab@example.org>", received);
            Assert.Contains("Subject: Gel 7", received);
            Assert.Contains("Gel 7.tif", received);
            // Sending must not change the image's FileName.
            Assert.Equal("/data/Gel 7.tif", image.FileName);
        }

        [Fact]
        public void SendMailWithoutTheSendMailElementSaysMailIsNotSetUp()
        {
            string config = Path.Combine(_dir, "config.xml");
            // This config has no SendMail element.
            File.WriteAllText(config, "<Config><SerialPort Port=\"COM3\"/></Config>");
            var mail = new SendMailSettingsViewModel(null);
            mail.LoadSettings(config);
            mail.To = "lab@example.org";
            Assert.False(mail.Send(new MainWindowViewModel(null).NewFile(Gray(100, 200), "")));
            Assert.StartsWith("Mail is not set up", mail.StatusMessage);
        }

        /// <summary>A minimal SMTP server: accepts one message and returns the whole conversation from the client.</summary>
        static string ServeOneMessage(TcpListener listener)
        {
            // Replies 220 first and 250 to each command. After DATA it replies 354, logs the body
            // up to the lone "." line, and then replies 250 queued. QUIT gets 221 and ends the
            // loop. Replies use CRLF and are flushed at once, so the client never waits on
            // buffered output.
            var log = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    if (line == "DATA")
                    {
                        writer.WriteLine("354 go ahead");
                        while ((line = reader.ReadLine()) != null && line != ".")
                            log.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (line == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
            return log.ToString();
        }

        [Fact]
        public void FirstStartInstallsTheShippedConfigurationOnce()
        {
            // A random application name ensures the target folder does not exist before the first
            // call.
            string application = "PrinetixStart" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string folder = GelManStart.InstallConfiguration(Shipped, application);
            try
            {
                // Comparing sorted name lists checks that every shipped file was copied and that
                // no other file was.
                Assert.Equal(Array.ConvertAll(Directory.GetFiles(Shipped), Path.GetFileName).OrderBy(n => n), Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName).OrderBy(n => n));
                File.WriteAllText(Path.Combine(folder, "filter.xml"), "<Config/>");
                GelManStart.InstallConfiguration(Shipped, application);
                // A second call leaves an existing file as it is.
                Assert.Equal("<Config/>", File.ReadAllText(Path.Combine(folder, "filter.xml")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
