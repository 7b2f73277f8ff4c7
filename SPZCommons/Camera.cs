/*
 * Wraps a CameraInfo's fields behind getters and fetches one still image from the camera over
 * HTTP. GetPictureImg builds on GetPicture by decoding the returned bytes into an Image, so both
 * give null on the same failures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace SPZCommons
{
    /// <summary>
    /// A lane camera: takes one still image (JPEG bytes) from its picture address over HTTP.
    /// A camera without an address, or one that does not answer in its timeout, gives null.
    /// </summary>
    public class Camera : CameraInfo
    {
        public Camera()
        {
        }

        public Camera(CameraInfo camInfo) : base(camInfo)
        {
        }

        public string GetAddress()
        {
            return m_IP;
        }

        public string GetName()
        {
            return m_name;
        }

        public int ResX()
        {
            return m_resX;
        }

        public int ResY()
        {
            return m_resY;
        }

        public int GetTimeout()
        {
            return m_timeout;
        }

        public string GetPicturePath()
        {
            return m_picturePath;
        }

        public string GetStreamPath()
        {
            return m_streamPath;
        }

        public virtual void Init()
        {
        }

        public virtual void Stop()
        {
        }

        /// <summary>
        /// The picture path is taken on the camera's ip.
        /// </summary>
        public virtual byte[] GetPicture()
        {
            try
            {
                if (string.IsNullOrEmpty(m_IP))
                    return null;
                string url = "http://" + m_IP + (m_picturePath.StartsWith("/") ? "" : "/") + m_picturePath;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // One timeout, in milliseconds, bounds both waiting for the response and reading
                // its body.
                request.Timeout = m_timeout;
                request.ReadWriteTimeout = m_timeout;
                // Credentials are set only when m_user differs from the empty string.
                if (m_user != "")
                    request.Credentials = new NetworkCredential(m_user, m_password);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a timeout, a refused connection or an HTTP error like 401,
                // is logged with the camera's name and becomes null.
                Logger.Log(System.Reflection.MethodBase.GetCurrentMethod() + " > " + m_name + " " + ex.Message);
                return null;
            }
        }

        public Image GetPictureImg()
        {
            byte[] picture = GetPicture();
            if (picture == null)
                return null;
            // The MemoryStream is left open because a GDI+ Image needs its source stream for as
            // long as the image lives; bytes that are not an image throw here, outside
            // GetPicture's catch.
            return Image.FromStream(new MemoryStream(picture));
        }
    }
}
