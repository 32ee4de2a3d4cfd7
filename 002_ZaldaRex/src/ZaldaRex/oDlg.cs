/*
 * Runs a dialog that exchanges files with the Remote Desktop client over a virtual channel and
 * stores a returned PDF in SQL Server. On load it opens the channel and wraps its file handle in
 * an asynchronous FileStream. It then starts the receive loop in CallBack and, for the SENDPDF
 * command, sends the given file as a frame of type, length, name length, name and body. CallBack
 * parses incoming frames with the same layout and hands a finished 'P' frame to StartFile, which
 * saves it through SaveSql and closes the form after a delay on success. Worker threads log
 * through SoapLocal, and Odblokuj enables the close button once work ends or fails.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static ZaldaRex.WtsApi32;

namespace ZaldaRex
{
    public partial class oDlg : Form
    {
        /// <summary>
        /// Command and file name come from the constructor; oDlg_Load compares Cmd
        /// case-insensitively against SENDPDF and sends FileName.
        /// </summary>
        static string Cmd = "";
        static string FileName = "";

        /// <summary>
        /// Supplies the connection string, target table and row values used by SaveSql.
        /// </summary>
        static RapPitDef oRaport = null;

        /// <summary>
        /// Channel stream shared by the sender and the receive loop; it stays null when the channel
        /// query fails, so sending must only happen while lRdp is true.
        /// </summary>
        private static FileStream fileStream = null;
        /// <summary>
        /// Starts true and becomes false only when the channel cannot be queried, which switches
        /// the button's file path and skips the write in SendFileToSign.
        /// </summary>
        private static bool lRdp = true;
        private static bool lAutoOpen = false;
        /// <summary>
        /// Set to false by GetSqlCmd on any failed attempt, with the last error text kept in cMsg.
        /// </summary>
        private static bool LastOk = false;
        private static string cMsg = "";
        /// <summary>
        /// Holds the integer parsed from the body of a non-'P' frame, or 600 when that body is not
        /// a number.
        /// </summary>
        private static int nWebResponse = 0;

        /// <summary>
        /// Receive stages in wire order; a new ObjectState starts at Typ because it is the enum's
        /// default value.
        /// </summary>
        private enum FileDownloadStatus
        { Typ, Length, NameLength, Name, Body }

        /// <summary>
        /// Per-frame receive state passed as the async state object, so each CallBack call knows
        /// which field it is reading.
        /// </summary>
        private class ObjectState
        {
            public int NameLength;
            /// <summary>
            /// Declared body size, counted down as chunks arrive until it reaches zero.
            /// </summary>
            public long Length;
            public FileDownloadStatus State;
            public FileStream File;
            public FileStream RDPStream;
            public char Typ = ' ';

            public string Name = string.Empty;

            /// <summary>
            /// 1600 bytes, matching the channel FileStream's buffer size; it bounds both body
            /// chunks and the accepted file name length.
            /// </summary>
            public byte[] Buffer = new byte[1600];
        }

        /// <summary>
        /// Static copies of the close button and the form let static worker code reach them without
        /// an instance.
        /// </summary>
        private static Button oCloseButton;
        private IntPtr handle = IntPtr.Zero;

         /// <summary>
         /// SoapLocal.List must be set here, before oDlg_Load starts worker threads that log
         /// through it.
         /// </summary>
         public oDlg(string cCmd, string cFileName, RapPitDef raport)
        {
            InitializeComponent();

            oSend.Visible = false;

             SoapLocal.List = oList;
            Cmd = cCmd;
            
            oRaport = raport;
            FileName = cFileName;

            // The close button stays disabled until Odblokuj runs after the transfer finishes or
            // fails.
            oClose.Enabled = false;
            oCloseButton = oClose;
            oForm = this;
        }

        bool lClose = false;
        
        private void oClose_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private static Form oForm;

        /// <summary>
        /// Posts an async closure to the UI thread that waits ms milliseconds and then closes the
        /// form if it still exists; BeginInvoke returns at once, so the calling worker thread is
        /// not blocked.
        /// </summary>
        private static void CloseAfterDelay(int ms)
        {
            try
            {
                // Powinien być wywoływany WYŁĄCZNIE po zakończeniu pracy
                if (oForm == null || oForm.IsDisposed) return;

                oForm.BeginInvoke(new Action(async () =>
               {
                   await Task.Delay(ms);
                   if (!oForm.IsDisposed)
                   {
                       // Closing raises FormClosed, which disposes the channel stream and closes
                       // the channel handle.
                       oForm.Close();                    // > oDlg.FormClosed > RDP.Dispose
                   }
               }));
            }
            catch { }
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-invokes itself through Invoke, and the
        /// second call takes the else branch and enables the button.
        /// </summary>
        private static void Odblokuj()
        {
            if (oCloseButton.InvokeRequired)
                oCloseButton.Invoke((Action)Odblokuj);
            else
                oCloseButton.Enabled = true;
        }

        /// <summary>
        /// UI-thread-only logging; Update repaints at once and setting TopIndex scrolls to the new
        /// last line.
        /// </summary>
        private void AddText(string cTxt)
        { 
            oList.Items.Add(cTxt);

            oList.Update();
            oList.TopIndex = oList.Items.Count - 1;
        }

        /// <summary>
        /// Red items are added only when the list is OwnerDrawFixed, since only then does
        /// oList_DrawItem paint them; otherwise the plain text is added so default drawing can show
        /// it.
        /// </summary>
        private void AddError(string cTxt)
        {
            if (oList.DrawMode == DrawMode.OwnerDrawFixed)
            {
                oList.Items.Add(new MyListBoxItem(Color.Red, cTxt));
            }
            else
            {
                oList.Items.Add(cTxt);
            }

            oList.Update();
            oList.TopIndex = oList.Items.Count - 1;
        }

        /// <summary>
        /// ServicePointManager settings are process-wide, so they apply to every later HTTPS
        /// request made through it in this process.
        /// </summary>
        public static void IgnoreBadCertificates()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
        }

        private static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when validation reported no SSL policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Runs on a worker task after a complete 'P' frame is written to disk: optionally opens
        /// the file, reads it back, stores it with SaveSql and closes the form 1.5 s later only if
        /// the save succeeded.
        /// </summary>
        private static void StartFile(ObjectState file)
        {
            Task.Factory.StartNew(() =>
            {
                SoapLocal.AddTxt("Odebrano plik :" + file.Name);

                IgnoreBadCertificates();

                SoapLocal.AddTxt("Ustawiam kanał SSL :" + file.Name);

                if (lAutoOpen)
                {
                    try
                    {
                        System.Diagnostics.Process.Start(file.Name);
                    }
                    catch { }
                }
                try
                {
                    byte[] xmlPodpisany = System.IO.File.ReadAllBytes(file.Name);
                    SoapLocal.AddTxt("Załadowano plik PDF : " + file.Name);
                    bool lOk = SaveSql(xmlPodpisany);
                    // The button is enabled whether or not the save succeeded, so the user can
                    // still close the dialog after a failed save.
                    Odblokuj();
                    if (lOk)
                    { 
                        CloseAfterDelay(1500);
                    }
                }
                catch (Exception ex)
                {
                    SoapLocal.AddError("Wystąpił błąd podczas odbioru pliku : " + ex.Message);
                    Odblokuj();
                }
            });
        }

        /// <summary>
        /// Turns null into an empty string so AddWithValue never gets a null value.
        /// </summary>
        private static string SqlText(object oVal)
        {
            return oVal == null ? "" : oVal.ToString();
        }

        /// <summary>
        /// Returns true only when every statement in the chosen branch ran; each error is written
        /// with Util.SaveLog and yields false instead of throwing.
        /// </summary>
        private static bool SaveSql(byte[] Content)
        { 
            bool lOk = false;
            try
            {
                using (SqlConnection oCon = new SqlConnection(oRaport.cConnect))
                {
                    oCon.Open();

                    string cSignFile;
                    string cSql;
                    IDataParameter parameter;
                    // A configured PitTable gets one INSERT into that table; otherwise the file
                    // goes to eVatFile under the next Lp for the id, and eVat is pointed at it.
                    if (!string.IsNullOrEmpty(oRaport.PitTable))
                    {
                        using (SqlCommand insert = oCon.CreateCommand())
                        {
                            cSignFile = oRaport.SignPdf;
                            // The table name is concatenated into the SQL text, while all row
                            // values go in as parameters.
                            cSql = "INSERT INTO " + oRaport.PitTable + " (Num_Ewid,Typ,Okres,FileName,Message,pUser,pData,prData,pCzas,FileBody) VALUES ";
                            cSql += "(@id,@typ,@okres,@signfile,'',@user,GETDATE(),GETDATE(),";
                            cSql += "@czas,@bodydok)";

                            insert.CommandText = cSql;

                            insert.Parameters.AddWithValue("@id", oRaport.PitId);
                            insert.Parameters.AddWithValue("@typ", SqlText(oRaport.PitTyp));
                            insert.Parameters.AddWithValue("@okres", SqlText(oRaport.PitOkres));
                            insert.Parameters.AddWithValue("@signfile", SqlText(cSignFile));
                            insert.Parameters.AddWithValue("@user", SqlText(oRaport.cUser));
                            insert.Parameters.AddWithValue("@czas", SqlText(oRaport.pTime));

                            // The body is added as an explicit Binary parameter so the PDF bytes
                            // go in as binary data.
                            parameter = insert.CreateParameter();
                            parameter.ParameterName = "@bodydok";
                            parameter.DbType = DbType.Binary;
                            parameter.Value = Content;

                            insert.Parameters.Add(parameter);
                            try
                            {
                                insert.ExecuteNonQuery();
                                lOk = true;
                            }
                            catch (Exception ex)
                            {
                                Util.SaveLog("Error SQL Save : " + ex.Message);
                            }
                        }
                    }
                    else
                    {
                        // With no rows for the id, MAX returns NULL, which reads back as an empty
                        // string; the next line then turns it into "1" (rows with Lp 1 and 2 give
                        // "3").
                        string cLp = GetSqlCmd(oCon, "SELECT MAX(Lp)+1 FROM eVatFile (NOLOCK) WHERE Id=@id", oRaport.PitId);
                        cLp = cLp == "" ? "1" : cLp;
                        string Update = "UPDATE eVat SET DokPdf=1,PdfId=@lp WHERE Id=@id";

                        using (SqlCommand insert = oCon.CreateCommand())
                        {
                            cSignFile = oRaport.SignPdf;

                            cSql = "INSERT INTO eVatFile(Id,Lp,Typ,FileName,Message,pUser,pData,prData,pCzas,FileBody) VALUES ";
                            cSql += "(@id,@lp,'Pit',@signfile,'',@user,GETDATE(),GETDATE(),";
                            cSql += "@czas,@bodydok)";

                            insert.CommandText = cSql;

                            insert.Parameters.AddWithValue("@id", oRaport.PitId);
                            insert.Parameters.AddWithValue("@lp", cLp);
                            insert.Parameters.AddWithValue("@signfile", SqlText(cSignFile));
                            insert.Parameters.AddWithValue("@user", SqlText(oRaport.cUser));
                            insert.Parameters.AddWithValue("@czas", SqlText(oRaport.pTime));

                            parameter = insert.CreateParameter();
                            parameter.ParameterName = "@bodydok";
                            parameter.DbType = DbType.Binary;
                            parameter.Value = Content;

                            insert.Parameters.Add(parameter);
                            try
                            {
                                insert.ExecuteNonQuery();
                                // lOk comes from the UPDATE alone, so a successful insert followed
                                // by a failed update still reports failure.
                                lOk = Execute(oCon, Update, new SqlParameter("@lp", cLp), new SqlParameter("@id", oRaport.PitId));
                            }
                            catch (Exception ex)
                            {
                                Util.SaveLog("Error SQL Save : " + ex.Message);
                            }
                        }
                    }
                    oCon.Close();
                }
            }
            catch (Exception ex)
            {
                Util.SaveLog("Error SQL Save : " + ex.Message);
            }
            return lOk;
        }

        /// <summary>
        /// Runs one non-query on the open connection and reports success as a bool, logging any
        /// exception.
        /// </summary>
        private static bool Execute(SqlConnection oCon, string cSqlCmd, params SqlParameter[] aParams)
        {
            try
            { 
                using (SqlCommand command = new SqlCommand(cSqlCmd, oCon))
                {
                    command.Parameters.AddRange(aParams);
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            { 
                Util.SaveLog("Error SQL Update : " + ex.Message);
                return false;
            };
        }

         /// <summary>
         /// A value that cannot be converted, including the empty string returned for no row or
         /// repeated failure, yields 0.
         /// </summary>
         private static int GetSqlInt(SqlConnection oCon, string cSql)
        {
            string cCont = GetSqlCmd(oCon, cSql);
            int nVal = 0;
            try
            {
                nVal = Convert.ToInt32(cCont);
            }
            catch (Exception)
            {
                
            }
            return nVal;
        }

        private static string GetSqlCmd(SqlConnection oCon, string cSql, object oId = null)
        {
            string cCont = "";
            bool lOk = false;
            LastOk = true;
            int err = 0;
            // Makes up to 10 attempts, sleeping 100 ms after each failure except the tenth, so a
            // query that keeps failing takes about 0.9 s before returning "".
            while (!lOk && err < 10)
            {
                try
                {
                    using (SqlCommand command = new SqlCommand(cSql, oCon))
                    {
                        if (oId != null) command.Parameters.AddWithValue("@id", oId);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                cCont = reader.GetValue(0).ToString();
                            }
                            reader.Close();
                        }
                        lOk = true;
                    }
                }
                catch (Exception ex)
                {
                    LastOk = false;
                    cMsg = ex.Message;
                    if ((++err) < 10) System.Threading.Thread.Sleep(100);
                }
            }
            return cCont;
        }

        /// <summary>
        /// The writer is left undisposed so the MemoryStream stays open; the position is rewound so
        /// readers start at the first character.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// oSend is hidden in the constructor, so this handler runs only if the button is made
        /// visible.
        /// </summary>
        private void btnSendJpk_Click(object sender, EventArgs e)
        {
            string fileName = @"C:\TMP\JpkSend_4.Xml";
            if (!lRdp) fileName = @"D:\TEMP\JpkSend.Xml";
            // SendFileToSign starts its work on a task and returns, so the button is re-enabled
            // almost at once rather than after the transfer.
            oSend.Enabled = false;
            SendFileToSign(fileName);
            oSend.Enabled = true;
        }

        /// <summary>
        /// Checks the path, then on a worker task writes one frame to the channel: the header
        /// fields and name first, then the raw file bytes.
        /// </summary>
        private static void SendFileToSign(string fileOpenPath)
        {
            try
            {
                SoapLocal.AddTxt("Wysyłam plik : " + fileOpenPath);
                SoapLocal.AddTxt("Lokalizacja : " + Path.GetFileName(fileOpenPath));
                if (File.Exists(fileOpenPath))
                {
                    try
                    {
                        if (lRdp)
                        { 
                        Task.Factory.StartNew(() =>
                        {
                            // Only the file name without its directory is sent, as UTF-8 bytes.
                            byte[] fileBase64 = Encoding.UTF8.GetBytes(Path.GetFileName(fileOpenPath));
                            using (var stream = File.OpenRead(fileOpenPath))
                            {
                                SoapLocal.AddTxt("Wielkość pliku : " + stream.Length.ToString());
                                // Frame layout: 2-byte type char, 8-byte Int64 body length, 4-byte
                                // Int32 name length, the name bytes, then the body; CallBack reads
                                // this same layout in the same order.
                                fileStream.Write(BitConverter.GetBytes(System.Convert.ToChar("P")), 0, 2);
                                fileStream.Write(BitConverter.GetBytes(stream.Length), 0, 8);
                                fileStream.Write(BitConverter.GetBytes(fileBase64.Length), 0, 4);
                                fileStream.Write(fileBase64, 0, fileBase64.Length);
                                // The body is copied in full after the header, so the body length
                                // written above must equal the number of bytes copied.
                                stream.CopyTo(fileStream);
                                fileStream.Flush();
                            }
                        }).ContinueWith(task =>
                        {
                            // Runs after the write task finishes, whether it completed or faulted,
                            // because the continuation uses TaskContinuationOptions.None.
                            SoapLocal.AddTxt("Przesyłanie pliku do podpisu elektronicznego...");
                        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Current);
                        }
                    }
                    catch (Exception ex)
                    {
                        SoapLocal.AddTxt("Błąd przetwarzania danych !!!");
                        SoapLocal.AddTxt(ex.Message);
                        Odblokuj();
                        return;
                    }
                }
                else
                {
                    // A missing file ends the attempt here, enabling the close button.
                    SoapLocal.AddTxt("Brak pliku do wysłania : " + fileOpenPath);
                    Odblokuj();
                }
            }
            catch (Exception ex)
            {
                SoapLocal.AddTxt("Wystąpił błąd wysyłki : " + ex.Message);
                Odblokuj();
            }
        }
          
        /// <summary>
        /// Opens the channel in the current session, then does the rest on a worker task so the
        /// form can show while the channel is set up.
        /// </summary>
        private void oDlg_Load(object sender, EventArgs e)
        {
            handle = WTSVirtualChannelOpen(IntPtr.Zero, -1, "FTJPK1");
            Task.Factory.StartNew(() =>
            {
                IntPtr ppBuffer = IntPtr.Zero;
                uint bytes = 0;
                // The query returns a buffer holding the channel's file handle; the handle is read
                // out before the buffer is freed.
                if(WTSVirtualChannelQuery(handle, VirtualClass.FileHandle, out ppBuffer, ref bytes))
                {
                    var fileHandle = Marshal.ReadIntPtr(ppBuffer);
                    WTSFreeMemory(ppBuffer);
                    // ownsHandle is false, so disposing the stream does not close the channel
                    // handle; oDlg_FormClosed closes it separately with WTSVirtualChannelClose.
                    fileStream = new FileStream(new SafeFileHandle(fileHandle, false), FileAccess.ReadWrite, 1600, true);

                    var file = new ObjectState();
                    file.RDPStream = fileStream;
                    // The receive loop is started before anything is sent, so the reply frame is
                    // already awaited when the client answers.
                    fileStream.BeginRead(file.Buffer, 0, 2, CallBack, file);
                    if(Cmd.ToUpper() == "SENDPDF")
                    {
                        SendFileToSign(FileName);
                    }
                    else
                    {
                        SoapLocal.AddError("Nieprawidłowe wywołanie programu !");
                        Odblokuj();
                    }
                }
                else
                {
                    // Without a channel, lRdp becomes false and the close button is enabled so the
                    // user can leave.
                    if (lClose)
                    {
                        base.Close();
                    }
                    else
                    {
                        SoapLocal.AddError("Kanał RDP nie jest dostępny.. Program powinien byc uruchomionyna serwerze terminali");
                        lRdp = false;
                        Odblokuj();
                    }
                }
            });
        }

        /// <summary>
        /// Runs when the form closes: the channel stream is disposed first, then the channel handle
        /// is closed.
        /// </summary>
        private void oDlg_FormClosed(object sender, FormClosedEventArgs e)
        {
            AddText("Zamykanie kanału RDP");
            try
            {
                fileStream.Dispose();
            }
            catch (Exception ex)
            {
                if (lClose)
                {
                    MessageBox.Show("Wystąpił bład komunikacji z klientem RDP.\n" + ex.Message);
                }
            }

            try
            {
                WTSVirtualChannelClose(handle);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił bład (WtsApi) : " + ex.Message);
            }
        }

        /// <summary>
        /// Each call finishes one read, stores the field it was waiting for and starts the read for
        /// the next field. The chain stops when a read returns 0 bytes or throws an IOException,
        /// because no new BeginRead is issued.
        /// </summary>
        private static void CallBack(IAsyncResult iar)
        {
            if (iar.IsCompleted || iar.CompletedSynchronously)
            {
                var file = iar.AsyncState as ObjectState;
                var recived = 0;
                try
                {
                    recived = file.RDPStream.EndRead(iar);
                }
                catch (IOException ex)
                {
                    MessageBox.Show(ex.Message);
                }

                if (recived != 0)
                {
                    switch (file.State)
                    {
                        case FileDownloadStatus.Typ:
                            // Header fields are decoded from the start of the shared buffer,
                            // reusing it for each stage.
                            file.Typ = BitConverter.ToChar(file.Buffer, 0);
                            file.State = FileDownloadStatus.Length;
                            file.RDPStream.BeginRead(file.Buffer, 0, 8, CallBack, file);
                            break;

                        case FileDownloadStatus.Length:
                            file.Length = BitConverter.ToInt64(file.Buffer, 0);
                            file.State = FileDownloadStatus.NameLength;
                            file.RDPStream.BeginRead(file.Buffer, 0, 4, CallBack, file);
                            break;

                        case FileDownloadStatus.NameLength:
                            file.NameLength = BitConverter.ToInt32(file.Buffer, 0);
                            // A name length of zero or less, or larger than the 1600-byte buffer,
                            // is rejected and no further read is started.
                            if (file.NameLength <= 0 || file.NameLength > file.Buffer.Length)
                            {
                                SoapLocal.AddError("Nieprawidłowa długość nazwy pliku : " + file.NameLength.ToString());
                                Odblokuj();
                                break;
                            }
                            file.State = FileDownloadStatus.Name;
                            file.RDPStream.BeginRead(file.Buffer, 0, file.NameLength, CallBack, file);
                            break;

                        case FileDownloadStatus.Name:
                            // Path.GetFileName keeps only the last segment of the received name,
                            // so the file is always created directly in the temp directory.
                            file.Name = Path.Combine(Path.GetTempPath(), Path.GetFileName(Encoding.UTF8.GetString(file.Buffer, 0, recived)));
                            file.File = File.Create(file.Name);
                            file.State = FileDownloadStatus.Body;

                            // Each body read asks for at most one buffer: a 4000-byte body is
                            // requested as 1600, 1600 and 800 bytes, though a read may return
                            // fewer.
                            file.RDPStream.BeginRead(file.Buffer, 0, Math.Min(file.Buffer.Length, (int)file.Length), CallBack, file);
                            break;

                        case FileDownloadStatus.Body:
                            // The count actually returned is subtracted, so shorter reads just
                            // cause more iterations until Length reaches 0.
                            file.Length -= recived;
                            file.File.Write(file.Buffer, 0, recived);

                            if (file.Length == 0)
                            {
                                file.File.Dispose();
                                // The file is disposed before StartFile so it can be reopened and
                                // read there.
                                if (file.Typ == 'P')
                                {
                                    StartFile(file);
                                }
                                else
                                {
                                    string cContent = File.ReadAllText(file.Name);
                                    try
                                    {
                                        nWebResponse = Convert.ToInt32(cContent);
                                    }
                                    catch (Exception)
                                    {
                                        // Any body text that is not an integer yields 600.
                                        nWebResponse = 600;
                                    }
                                }

                                // A fresh ObjectState restarts the loop at the type field, so the
                                // channel keeps accepting further frames after each one completes.
                                var state = new ObjectState();
                                state.RDPStream = file.RDPStream;
                                file.RDPStream.BeginRead(state.Buffer, 0, 2, CallBack, state);
                            }
                            else
                            {
                                // Another chunk is requested only while the channel handle is
                                // still valid.
                                if (!file.RDPStream.SafeFileHandle.IsInvalid)
                                {
                                    file.RDPStream.BeginRead(file.Buffer, 0, Math.Min(file.Buffer.Length, (int)file.Length), CallBack, file);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Paints each row itself: MyListBoxItem rows use their own color, plain strings are blue
        /// when selected and black otherwise.
        /// </summary>
        private void oList_DrawItem(object sender, DrawItemEventArgs e)
        {
            //Make sure there's something in the requested index
            if (e.Index >= 0)
            {
                int indexOfSelectedItem = oList.SelectedIndex;
                MyListBoxItem itemToDisplay = oList.Items[e.Index] as MyListBoxItem;
                //If the object is of type MyListBoxItem, used specified color to display item.
                if (itemToDisplay != null)
                { 
                    e.Graphics.DrawString(itemToDisplay.Message,
                                      oList.Font,
                                      new SolidBrush(itemToDisplay.ItemColor),
                                      e.Bounds.X, e.Bounds.Y);
                }
                else
                {
                    //If object is of type String, display item using color black or blue
                    string itemText = oList.Items[e.Index] as String;
                    e.Graphics.DrawString(itemText,
                                      oList.Font,
                                      new SolidBrush((e.Index == indexOfSelectedItem) ? Color.Blue : Color.Black),
                                      e.Bounds.X, e.Bounds.Y);
                }
            }
        }
    }

    /// <summary>
    /// List entry carrying its own text color; it is used only when the list is owner-drawn.
    /// </summary>
    public class MyListBoxItem
    {
        public MyListBoxItem(Color c, string m)
        {
            ItemColor = c;
            Message = m;
        }
        public Color ItemColor { get; set; }

        public string Message { get; set; }

    }

    /// <summary>
    /// Static logging sink that any thread can call; List must be assigned before the first call,
    /// which the oDlg constructor does.
    /// </summary>
    public static class SoapLocal
    {
        public static ListBox List;

        public static void AddTxt(string cText)
        {
            // Off the UI thread the call is re-run on it through a synchronous Invoke, so the
            // worker waits until the line is added.
            if (List.InvokeRequired)
            {
                List.Invoke((Action)(() => AddTxt(cText)));
                return;
            }
            List.Items.Add(cText); 
            
            List.Update();
            List.TopIndex = List.Items.Count - 1;
        }

        public static void AddError(string cText)
        {
            if (List.InvokeRequired)
            {
                List.Invoke((Action)(() => AddError(cText)));
                return;
            }
            // The red entry is used only in owner-draw mode; otherwise the plain text is added so
            // the default drawing can show it.
            if (List.DrawMode == DrawMode.OwnerDrawFixed)
            {
                List.Items.Add(new MyListBoxItem(Color.Red, cText));
            }
            else
            { 
                List.Items.Add(cText);
            }

            List.Update();
            List.TopIndex = List.Items.Count - 1;
        }
    }
}
