/*
 * Uploads captured image and PDF files as pages to the notes service and stores the action's
 * settings as XML. DoAction first checks the saved access token with CanLogin. If the check fails,
 * it shows the sign-in dialog on a separate STA thread and waits for it. Files are then grouped
 * into batches under a size limit and a count limit, and UploadFiles sends each batch as one
 * multipart POST while raising ProgressChanged. WriteXml and ReadXml store Name, Id, Title and the
 * access token, which is encrypted with Secret.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mivolix.Action;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Net;
using System.Text;
using System.ComponentModel;
using OneNoteAction;
using OneNoteAction.Properties;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;
using System.Security;


namespace Mivolix.DocumentCapture.Action
{

    [XmlRoot("OneNoteAction")]
    public partial class OneNoteActionImpl : IAction, IXmlSerializable
    {


        #region フィールド

        /// <summary> アクセストークン。
        /// </summary>
        string accessToken;

        /// <summary> 格納先のタイトル。
        /// </summary>
        string postTitle;

        /// <summary> 処理対象のファイル情報。
        /// </summary>
        private List<IFileInfo> files = new List<IFileInfo>();

        /// <summary> 処理をキャンセルしたか。
        /// </summary>
        private Boolean isCancel = false;

        /// <summary> ID。
        /// </summary>
        Guid id;

        /// <summary> 名称
        /// </summary>
        string name;

        /// <summary> 進捗通知先のCallback。
        /// </summary>
        private ProgressChangedEventHandler progressChanged;

        /// <summary> The failure of the sign-in thread, which DoAction throws once it has ended.
        /// </summary>
        private Exception signInError;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// A new action gets a fresh Id and the default title; Name and AccessToken stay null until
        /// they are set or read from XML.
        /// </summary>
        public OneNoteActionImpl()
        {
			Id   = System.Guid.NewGuid();
            Title = DEFAULTTITLE;
        }

        /// <summary>
        /// Copies only the stored settings, including Id, so the copy has the same identity. It
        /// starts with no files, no progress handlers and the cancel flag cleared.
        /// </summary>
        public OneNoteActionImpl(OneNoteActionImpl action)
        {
            Name = action.Name;
            Id = action.Id;
            AccessToken = action.AccessToken;
            Title = action.Title;
        }
        #endregion

        #region プロパティ


        public string AccessToken
        {
            get { return accessToken; }
            set { accessToken = value; }
        }

        public string Title
        {
            get { return postTitle; }
            set { postTitle = value; }
        }

        #endregion
        /// <summary>
        /// Builds a request for the given method and URL with keep-alive on, chunked sending off
        /// and the 100-continue handshake disabled; no other headers are set here.
        /// </summary>
        public static HttpWebRequest MakeRequest(string method, string accessToken, string urlString)
        {
            var req = (HttpWebRequest)WebRequest.Create(urlString);

            // Set HTTP parameters
            req.Method = method;
            req.KeepAlive = true;
            req.SendChunked = false;
            req.ServicePoint.Expect100Continue = false;
            return req;
        }

		/// <summary> ファイルのアップロードを行います。
        /// </summary>
        /// <param name="filenames"> ファイル名の配列。
        /// </param>
        /// <param name="index"> ファイルの順番を表した数値である。この値が0の場合は新規登録になる。
        /// </param>
        private void UploadFiles(string[] filenames, int index)
        {
            HttpWebRequest request = CreateRequestForUploadFiles();
            StringBuilder parts = CreateMimeMessageHeadersForUploadFiles(filenames, Title, index);

            int i = 1;
            // Slot 0 stays unused so that fileTableLines[i] lines up with the 1-based part numbers
            // i used by CreateMimeMessageFilePart and the headers.
            string[] fileTableLines = new string[filenames.Length + 1];

            //  ファイルの長さを合計する。
            long fileLength = 0;

            foreach (string filename in filenames)
            {
                //  ファイルのパートを作成
                fileTableLines[i] = CreateMimeMessageFilePart(i, filename);

                //  ファイルの情報を追加する。
                FileInfo fileInfo = new FileInfo(filename);
                // Sizes are read up front because ContentLength has to be set before the request
                // stream opens.
                fileLength += fileInfo.Length;
                i++;
            }

            string boundaryEnd = CreateMimeMessageBoundaryForUploadFiles();
            string mimeMessage = parts.ToString();            //  MIMEメッセージの作成。
            byte[] messageByte = Encoding.UTF8.GetBytes(mimeMessage);

            //  ファイルを送信する時にはヘッダ行がついているのでこれを計算する。
            int headerLength = 0;
            for (int j = 1; j < i; j++)
            {
                headerLength += Encoding.UTF8.GetBytes(fileTableLines[j]).Length;
            }

            //  フッタの部分を作る。
            byte[] boundaryEndBytes = Encoding.UTF8.GetBytes(boundaryEnd);
            byte[] separatorBytes = Encoding.UTF8.GetBytes(MIMESEPARATOR);

            // ContentLength must equal exactly the bytes written below: the header message, one
            // part header per file, the file bytes, one separator per file and the closing
            // boundary. For example, take two files of 1000 and 2000 bytes, a 500-byte message,
            // 80-byte part headers, a 4-byte separator and a 30-byte boundary: 500 + 160 + 3000 +
            // 30 + 8 = 3698.
            request.ContentLength = messageByte.Length + headerLength + fileLength + boundaryEndBytes.Length + (separatorBytes.Length * (i - 1));

            // データ送信の開始
            using (Stream reqStream = request.GetRequestStream())
            {
                // Mime ヘッダを送信
                //  メッセージの送信
                reqStream.Write(messageByte, 0, messageByte.Length);
                i = 1;

                foreach (string filename in filenames)
                {
                    // index + i is the file's 1-based position among all files of the action,
                    // counted across batches, which UploadValueFile uses for progress.
                    UploadValueFile(fileTableLines[i], reqStream, filename, index + i);
                    if (isCancel)
                    {
                        // A cancel is seen only between files; the file already started is sent in
                        // full first.
                        return;
                    }
                    reqStream.Write(separatorBytes, 0, separatorBytes.Length);
                    i++;
                }
                reqStream.Write(boundaryEndBytes, 0, boundaryEndBytes.Length);
            }

            //--------------------
            //  レスポンスの判定
            //--------------------
            request.GetResponse().Close();
        }

        /// <summary>
        /// The part header is chosen by extension alone, ignoring case: .pdf gets the PDF table,
        /// and every other extension gets the JPEG table.
        /// </summary>
        private static string CreateMimeMessageFilePart(int index, string filename)
        {
            if(System.IO.Path.GetExtension(filename).ToUpperInvariant() == ".PDF")
            {
                return string.Format(CultureInfo.InvariantCulture, PDFFILETABLE, index);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, JPGFILETABLE, index); 
            }
        }

        private static string CreateMimeMessageBoundaryForUploadFiles()
        {
            return MIMEBOUNDARYEND;
        }

        /// <summary>
        /// Writes one file part and reports progress as the share of all the action's files sent so
        /// far. Because the count runs across batches, the percentage keeps rising from one
        /// UploadFiles call to the next.
        /// </summary>
        private void UploadValueFile(string fileTable, Stream reqStream, string filename, int index)
        {
            byte[] fileTableBytes = System.Text.Encoding.UTF8.GetBytes(fileTable);
            reqStream.Write(fileTableBytes, 0, fileTableBytes.Length);

            // The percentage when this file starts; for example, the 3rd of 4 files starts at 2 *
            // 100 / 4 = 50.
            int nextPercentage = (index - 1) * 100 / files.Count;

            if (progressChanged != null)
            {
                progressChanged(this, new ProgressChangedEventArgs(nextPercentage, this));
            }

            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                long fileLength = fs.Length;
                long total = 0;
                int read = 0;
                byte[] buf = new byte[1024];
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    reqStream.Write(buf, 0, read);
                    total += read;

                    // For example, halfway through the third of 4 files gives (2 + 0.5) * 100 / 4 = 62, and
                    // the last byte of the last file gives 100.
                    int percentage = (int)((index - 1 + (double)total / fileLength) * 100 / files.Count);
                    // An event is raised only when the integer percentage changes, not for every
                    // 1024-byte chunk, and Math.Min caps the reported value at 100.
                    if (nextPercentage != percentage)
                    {
                        nextPercentage = Math.Min(100, percentage);
                        if (progressChanged != null)
                        {
                            progressChanged(this, new ProgressChangedEventArgs(nextPercentage, this));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the opening of the multipart message: the page markup with the escaped title and
        /// the UTC creation time, one reference per file, then PRESENTATIONFOOT. PDF fragments and
        /// JPEG headers use the batch-local number i, the same number CreateMimeMessageFilePart
        /// gives each part. Image labels use index + i so that they keep counting across batches.
        /// </summary>
        private static StringBuilder CreateMimeMessageHeadersForUploadFiles(string[] filenames, string title, int index)
        {
            int i = 1;
            // The title is XML-escaped because it is inserted into markup, and the timestamp is UTC
            // in the invariant culture.
            StringBuilder headers = new StringBuilder(string.Format(CultureInfo.InvariantCulture, PRESENTATIONHEAD,
                SecurityElement.Escape(title), DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));

            //  明示的に+1としているソースコードは少々気になるが、0をセットした場合と分けて記述したほうがソースが複雑にならないので+1としている。
            string imageRefName = Resources.GetPageLabel();
            foreach (string filename in filenames)
            {
                if (System.IO.Path.GetExtension(filename).ToUpperInvariant() == ".PDF")
                {
                    headers.Append(
                        string.Format(CultureInfo.InvariantCulture, PDFFRAGMENTSTRING, SecurityElement.Escape(Path.GetFileName(filename)), i));
                }
                else
                {
                    // With index 30, the first image of the second batch gets label number 31.
                    headers.Append(string.Format(CultureInfo.InvariantCulture, IMAGEFRAGMENTSTRING, imageRefName, index + i));
                    headers.Append(string.Format(CultureInfo.InvariantCulture, JPGHEADERSTRING, i, imageRefName,index + i));
                }
                i++;
            }
            headers.Append(PRESENTATIONFOOT);
            return headers;
        }

        /// <summary>
        /// ファイルを送信するためのWEBリクエストを生成する。
        /// </summary>
		private HttpWebRequest CreateRequestForUploadFiles()
        {
            //  WEB リクエストの生成
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(HTTPSPOST);
            request.ServicePoint.Expect100Continue = false;   //  この設定をしないとアップロードが遅くなる。

            //  リクエストヘッダの作成
            request.Method = POST;
            // MULTIPART pairs with the boundaries in the message body, and AccessToken goes out as
            // a Bearer token, so it must be set before an upload. KeepAlive is off, so the
            // connection ends after each batch's response.
            request.ContentType = MULTIPART;
            request.Headers.Add(AUTHORIZATION, BEARER + AccessToken);

            //  接続の終了の指示
            request.KeepAlive = false;
            return request;
	    }

        /// <summary> アクセストークンの有効性を確認します。
        /// </summary>
        /// <returns>
        /// trueであればアクセストークンは有効です。
        /// </returns>
        public bool CanLogin()
        {
            try
            {
                // An empty or null token counts as signed out, with no network call.
                if (string.IsNullOrEmpty(AccessToken))
                {
                    return false;
                }

                // Validity is tested by a real GET. Any exception, including the WebException that
                // GetResponse throws for an error status, falls through to return false.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.Format(HTTPGETMETA,AccessToken));

                // Set HTTP parameters
                request.Method = GET;
                request.KeepAlive = false;

                // Submit the data and get the response
                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    // Just read to the end
                    reader.ReadToEnd();
                }

                // Reaching this line means the server answered with a success status; the body is
                // not inspected.
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary> アクセストークンを取得するためのダイアログを表示し、アクセストークンを取得します。
        /// </summary>
        /// <returns>
        /// アクセストークン。
        /// </returns>
        public string ShowAuthentificationDialog(IWin32Window window)
        {
            using (AuthenticationForm authenticationForm = new AuthenticationForm())
            {
                // Any result other than OK gives an empty string, not null.
                if (authenticationForm.ShowDialog(window) == DialogResult.OK)
                {
                    return authenticationForm.AccessToken;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        #region IAction メンバ

        public void AddFile(IFileInfo fileInfo)
        {
            // Files accumulate across runs, since DoAction does not clear the list.
            files.Add(fileInfo);
        }


        /// <summary> 実行中の処理を中断します。
        /// </summary>
        /// <returns>
        /// 正しくキャンセルが完了した場合にはtrueを返します。
        /// </returns>
        public bool Cancel()
        {
            // This only sets the flag that UploadFiles checks after each file. DoAction clears the
            // flag when it starts, so a cancel made before DoAction has no effect.
            isCancel = true;
            return true;
        }

        /// <summary>
        /// Thread entry point for sign-in. Every exception, including the cancel thrown by the
        /// dialog, is kept in signInError for DoAction to throw.
        /// </summary>
        [STAThread]
        void GetAccessToken(object stateInfo)
        {
            // The exception is stored rather than rethrown because an unhandled exception on this
            // worker thread would end the process instead of reaching DoAction.
            try
            {
                ((OneNoteActionImpl)stateInfo).GetAccessToken();
            }
            catch (Exception e)
           {
                signInError = e;
            }
        }
        /// <summary> アクションを実行します。
        /// </summary>
        public void DoAction()
        {
            // Cleared so that a cancel from an earlier run does not stop this one.
            this.isCancel = false;
            try
            {
                if (CanLogin() == false)
                {
                    // Reset so that an error left from an earlier sign-in is not thrown again.
                    signInError = null;
					try
				    {
						Thread t = new Thread(new ParameterizedThreadStart(GetAccessToken));
                        // The dialog hosts a WebBrowser control, which needs a single-threaded
                        // apartment. Join blocks DoAction until the dialog closes.
                        t.SetApartmentState(ApartmentState.STA);
						t.Start(this);
						t.Join();
						
				    }
                    catch
                    {
                    }
                    // A cancelled dialog arrives here as the ActionException from GetAccessToken,
                    // and the outer catch rewraps it like any other error.
                    if (signInError != null)
                    {
                        throw signInError;
                    }
                }
                // Batches hold at most 30 files and no more than 69 MiB where possible; a single
                // file larger than the limit still goes alone in its own batch.
                const long FILE_SIZE_LIMIT = 69 * 1024 * 1024;
                const int FILE_COUNT_LIMIT = 30;
                long fileSize = 0;
                List<string> fileNames = new List<string>();
                int index = 0;
                // A batch is flushed before adding a file that would break either limit, and never
                // while it is empty. For example, with files of 40 MiB and 35 MiB, 40 + 35 > 69,
                // so the first file is sent alone with index 0. index then becomes 1, and the
                // second file starts a new batch.
                foreach (IFileInfo file in files)
                {
                    FileInfo fileInfo = new FileInfo(file.FileName);
                    // 69Mを超えたらアップロードする。
                    // 30ファイルを超えたらアップロードする
                    if (fileNames.Count > 0 && (fileSize + fileInfo.Length > FILE_SIZE_LIMIT || fileNames.Count >= FILE_COUNT_LIMIT))
                    {
                        // 画像をアップロードする
                        UploadFiles(fileNames.ToArray(), index);
                        // インデックスを変更する
                        index += fileNames.Count;
                        // 新規登録
                        fileNames.Clear();
                        // サイズはクリアする
                        fileSize = 0;
                    }
                    fileSize += fileInfo.Length;

                    fileNames.Add(file.FileName);
                }

                // This sends the last partial batch. With no files, nothing is uploaded, but the
                // token check and a possible sign-in still happen.
                if (fileNames.Count > 0)
                {
                    UploadFiles(fileNames.ToArray(), index);
                }
            }
            catch (Exception e)
            {
                // Every failure leaves DoAction as an ActionException built from the original
                // exception's message alone.
                throw new Mivolix.Action.ActionException(e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Runs on the sign-in thread, and TopMost keeps the ownerless dialog above other windows.
        /// Only an OK result stores the token; any other result throws with the localized cancel
        /// message.
        /// </summary>
        void GetAccessToken()
        {
            using (AuthenticationForm dlg = new AuthenticationForm())
            {
                dlg.TopMost = true;
                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    throw new ActionException(Resources.GetCancelledMessage());
                }
                else
                {
                    AccessToken = dlg.AccessToken;
                }
            }
        }

        #region IAction メンバ

        /// <summary> 進捗状況の通知の有無があったときに発生するイベントです。
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            // Handlers run synchronously on the thread that called DoAction.
            add { progressChanged += value; }
            remove { progressChanged -= value; }
        }

        /// <summary> ID
        /// </summary>
        public Guid Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        
        /// <summary> アクションの名称と取得、参照を行います。
        /// </summary>
        public string Name 
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary> アクションファイルの保存をします。
        /// </summary>
        public void Save(string fileName)
        {
            // XmlSerializer calls WriteXml for the contents inside the OneNoteAction root named by
            // XmlRoot, and an existing file is overwritten.
            XmlSerializer saver = new XmlSerializer(typeof(OneNoteActionImpl));
            using (var writer = new StreamWriter(fileName))
            {
                saver.Serialize(writer, this);
            }
        }

        /// <summary> アクションのパラメータです。
        /// </summary>
        public void SetParameter(String name, Object value)
        {
        }

		/// <summary> アクションの種別を取得します。
        /// </summary>
		public Guid TypeId
		{
			get
			{
				// This is the same GUID that ActionFactory reports and accepts.
				return new Guid("A7829ABC-8B2B-4B5A-B8CF-DA4478369EE9");
			}
		}
        //拡張子からコンテンツタイプを取得する
        //拡張子追加時の対応箇所マーク
        private string Extension2ContentType(String extension)
        {
            if(String.Compare(extension, ".bmp", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".dib", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".rle", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".gif", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/gif";
            }
            if (String.Compare(extension, ".jpg", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".jpe", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "image/jpeg";
            }
            if (String.Compare(extension, ".pdf", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "application/pdf";
            }
            // An extension with no match gives an empty string, not null.
            return string.Empty;
        }

        #endregion




        #region IXmlSerializable メンバ

        public XmlSchema GetSchema()
        {
            return null;
        }


        public void ReadXml(XmlReader reader)
        {

            // Each handler must consume its own element, as ParseTree requires. Elements may
            // appear in any order and unknown ones are skipped. A missing element leaves the
            // constructor's value, a new Id or the default title.
            var dic = new Dictionary<String, XmlElementFoundEventHandler>();
            var version = new Version("1.0.0");
            dic.Add("Version", () =>
            {
                version = new Version(reader.ReadElementContentAsString());
            });
            dic.Add("Name", () =>
            {
                Name = reader.ReadElementContentAsString();
            });
            dic.Add("Id", () =>
            {
                // new Guid throws FormatException for malformed text, which makes the whole
                // deserialization fail.
                Id = new Guid(reader.ReadElementContentAsString());
            });
            dic.Add("AccessToken", () =>
            {
                var text = reader.ReadElementContentAsString();
                // WriteXml encrypts the token with Secret and writes an empty one as it is.
                AccessToken = string.IsNullOrEmpty(text) ? text : EncryptUtility.DecryptString(text, Secret);
            });
            dic.Add("Title", () =>
            {
                Title = reader.ReadElementContentAsString();
            });

            // "OneNoteAction" is the root element name from XmlRoot, and ParseTree stops at its
            // end tag.
            SerializationUtility.ParseTree(reader, dic, "OneNoteAction");
        }

        /// <summary>
        /// データをXmlファイルに出力する。
        /// </summary>
        /// <param name="writer">出力先のXmlWriter</param>
		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
			{
				return;
			}

			writer.WriteElementString("Version", "1.0.0");
			writer.WriteElementString("Name", Name);
			// The Id is written with GUIDFORMAT and read back by new Guid(string) in ReadXml.
			writer.WriteElementString("Id", Id.ToString(GUIDFORMAT));
            // Encrypted with the same Secret that ReadXml decrypts with; an empty token is written
            // as an empty element.
            EncryptUtility.WriteEncodeTextToXml(writer, "AccessToken", AccessToken, OneNoteActionImpl.Secret);
			writer.WriteElementString("Title", Title);
		}
        #endregion

        /// <summary>
        /// With the token cleared, the next CanLogin returns false, so the following DoAction shows
        /// the sign-in dialog again.
        /// </summary>
        public void Logout()
        {
            // アクセストークンのみを破棄すること。
            // Titleの情報はWEBサービスでログインしているのか、オフラインでログインしているのかに
            // 関わらず、メモリに残してよい。
            AccessToken = string.Empty;
        }
    }
}
