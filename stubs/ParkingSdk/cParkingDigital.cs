// Stands in for the parking ANPR SDK's cm namespace (the recognition pass), with only the members
// RecogParking calls. The reading is handed to Tesseract (Tesseract.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using gx;

namespace cm
{
    /// <summary>
    /// Where a pass stands: running until its result is ready; then a final result, an interim
    /// result (another follows), no plate found, closed before the end, or an error.
    /// </summary>
    public enum CPD_END_STATUS
    {
        CPD_END_RUNNING = 0,
        CPD_END_RESULT = 1,
        CPD_END_INTERIM = 2,
        CPD_END_NOPLATE = 3,
        CPD_END_CLOSED = 4,
        CPD_END_ERROR = 5,
    }

    /// <summary>
    /// One recognition pass: SetProperty, Start, AddImage (reads on a worker thread), GetResult
    /// (waits for the result), GetResultItem ("anpr/text", "anpr/type", "anpr/frame"), Close.
    /// It gives one result: the line Tesseract is most confident of. The properties are kept; only
    /// "recognize/name1" is used, as the result's type (the name of the reader that read it).
    /// </summary>
    public class cParkingDigital : IDisposable
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly object m_lock = new object();
        private CPD_END_STATUS m_status = CPD_END_STATUS.CPD_END_RUNNING;
        private Dictionary<string, object> m_result;
        private string m_error;
        private bool m_started;

        public int Status
        {
            get { lock (m_lock) return (int)m_status; }
        }

        public void SetProperty(string name, string value)
        {
            m_properties[name] = value;
        }

        public void SetProperty(string name, int value)
        {
            m_properties[name] = value;
        }

        public void Start()
        {
            lock (m_lock)
            {
                m_started = true;
                m_status = CPD_END_STATUS.CPD_END_RUNNING;
                m_result = null;
                m_error = null;
            }
        }

        public void AddImage(int id, gxImage image)
        {
            if (!m_started)
                throw new gxException("cpd_add_image: the pass is not started");
            if (image.m_width == 0)
                throw new gxException("cpd_add_image: the image is empty");
            byte[] pixels = image.m_pixels;
            int width = image.m_width, height = image.m_height;
            object name;
            string type = m_properties.TryGetValue("recognize/name1", out name) ? name.ToString() : "";
            ThreadPool.QueueUserWorkItem(_ => Read(pixels, width, height, type));
        }

        private void Read(byte[] pixels, int width, int height, string type)
        {
            Dictionary<string, object> result = null;
            string error = null;
            try
            {
                TextLine line = Tesseract.ReadBestLine(pixels, width, height);
                if (line != null)
                {
                    result = new Dictionary<string, object>();
                    result["anpr/text"] = line.Text;
                    result["anpr/type"] = type;
                    result["anpr/frame"] = new gxPG4
                    {
                        x1 = line.Left, y1 = line.Top,
                        x2 = line.Right, y2 = line.Top,
                        x3 = line.Right, y3 = line.Bottom,
                        x4 = line.Left, y4 = line.Bottom,
                    };
                }
            }
            catch (Exception ex)
            {
                error = "cpd_process: " + ex.Message;
            }
            lock (m_lock)
            {
                if (m_status != CPD_END_STATUS.CPD_END_RUNNING)
                    return;
                m_result = result;
                m_error = error;
                m_status = error != null ? CPD_END_STATUS.CPD_END_ERROR
                    : result != null ? CPD_END_STATUS.CPD_END_RESULT : CPD_END_STATUS.CPD_END_NOPLATE;
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for the pass to end and puts its result (none when no plate was
        /// found) into result; throws the timeout, or the pass's error, as a gxException.
        /// </summary>
        public void GetResult(gxVariant result, uint timeoutMs)
        {
            lock (m_lock)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (m_status == CPD_END_STATUS.CPD_END_RUNNING)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !m_started)
                        throw new gxException(gxException.TimedOut);
                    Monitor.Wait(m_lock, left);
                }
                if (m_status == CPD_END_STATUS.CPD_END_ERROR)
                    throw new gxException(m_error);
                result.m_value = m_result;
            }
        }

        public void GetResultItem(gxVariant result, gxVariant item, string path)
        {
            var items = result.m_value as Dictionary<string, object>;
            object value;
            if (items == null || !items.TryGetValue(path, out value))
                throw new gxException("cpd_get_result_item: no item " + path);
            item.m_value = value;
        }

        /// <summary>
        /// Ends the pass; a reading still running is dropped.
        /// </summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (m_status == CPD_END_STATUS.CPD_END_RUNNING)
                    m_status = CPD_END_STATUS.CPD_END_CLOSED;
                m_started = false;
                Monitor.PulseAll(m_lock);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
