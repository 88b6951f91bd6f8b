using System;
using OneNoteAction.Properties;

namespace Mivolix.DocumentCapture.Action
{
    /// <summary>
    /// The OneNote addresses and the pieces of the multipart/form-data request with which
    /// UploadFiles creates one page.
    /// </summary>
    public partial class OneNoteActionImpl
    {
        /// <summary> 格納先のタイトルの既定値。
        /// </summary>
        private static readonly string DEFAULTTITLE = Resources.GetTitleText();

        /// <summary> アクセストークンを暗号化するパスワード。
        /// </summary>
        internal const string Secret = "Mivolix.OneNoteAction.AccessToken";

        /// <summary> ReadXml reads this format back with the Guid(string) constructor.
        /// </summary>
        private const string GUIDFORMAT = "D";

        /// <summary>
        /// The environment variable that holds the OneNote address; when it is not set, the
        /// Microsoft Graph OneNote address is used.
        /// </summary>
        private const string ONENOTEADDRESSSETTING = "ONENOTE_ADDRESS";

        private static string OneNoteAddress
        {
            get { return Environment.GetEnvironmentVariable(ONENOTEADDRESSSETTING) ?? "https://graph.microsoft.com/v1.0/me/onenote"; }
        }

        /// <summary> The address that a new page is posted to.
        /// </summary>
        private static string HTTPSPOST
        {
            get { return OneNoteAddress + "/pages"; }
        }

        /// <summary> The address that CanLogin reads; {0} is the access token.
        /// </summary>
        private static string HTTPGETMETA
        {
            get { return OneNoteAddress + "/notebooks?access_token={0}"; }
        }

        private const string POST = "POST";
        private const string GET = "GET";
        private const string AUTHORIZATION = "Authorization";
        private const string BEARER = "Bearer ";

        private const string BOUNDARY = "MivolixOneNoteActionBoundary7c4e2a9f";
        private const string MULTIPART = "multipart/form-data; boundary=" + BOUNDARY;

        /// <summary> The HTML part up to its body. {0} is the escaped title, {1} the creation time.
        /// </summary>
        private const string PRESENTATIONHEAD = "--" + BOUNDARY + "\r\n"
            + "Content-Disposition: form-data; name=\"Presentation\"\r\n"
            + "Content-Type: text/html\r\n\r\n"
            + "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<title>{0}</title>\r\n"
            + "<meta name=\"created\" content=\"{1}\" />\r\n</head>\r\n<body>\r\n";

        /// <summary> An image's label. {0} is the label text, {1} the image's number across all batches.
        /// </summary>
        private const string IMAGEFRAGMENTSTRING = "<p>{0} {1}</p>\r\n";

        /// <summary> An image. {0} is its part number within the batch, {1} {2} as in IMAGEFRAGMENTSTRING.
        /// </summary>
        private const string JPGHEADERSTRING = "<img src=\"name:part{0}\" alt=\"{1} {2}\" />\r\n";

        /// <summary> A PDF attachment. {0} is the escaped file name, {1} its part number within the batch.
        /// </summary>
        private const string PDFFRAGMENTSTRING = "<object data-attachment=\"{0}\" data=\"name:part{1}\" type=\"application/pdf\" />\r\n";

        private const string PRESENTATIONFOOT = "</body>\r\n</html>\r\n";

        /// <summary> The headers of a file's part. {0} is its part number within the batch.
        /// </summary>
        private const string FILETABLEHEAD = "--" + BOUNDARY + "\r\n"
            + "Content-Disposition: form-data; name=\"part{0}\"\r\n";

        private const string JPGFILETABLE = FILETABLEHEAD + "Content-Type: image/jpeg\r\n\r\n";

        private const string PDFFILETABLE = FILETABLEHEAD + "Content-Type: application/pdf\r\n\r\n";

        /// <summary> Written after each file's bytes.
        /// </summary>
        private const string MIMESEPARATOR = "\r\n";

        private const string MIMEBOUNDARYEND = "--" + BOUNDARY + "--\r\n";
    }
}
