using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using CyleNia.ServerConnection;
using System.Threading;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Allow various parts of the code to cache a bunch of images locally.
    /// Currently being used for Alerts and Filters.  The code downloads the Images from the server as needed.
    /// </summary>
    public class ImageCacheManager
    {
        public const string ALERTS = "/Alerts/";
        public const string FILTERS = "/Filters/";
        public const string TEXTURES = "/Texture/";
        public const string GIF_CHARTS = "/GifCharts/";

        /// <summary>
        /// It's convenient to define this in one place, if this ever changes.
        /// This is the height of an alert image.
        /// </summary>
        public const int ICON_HEIGHT = 20;

        /// <summary>
        /// It's convenient to define this in one place, if this ever changes.
        /// This is the width of an alert image.
        /// </summary>
        public const int ICON_WIDTH = 40;

        /// <summary>
        /// It's convenient to define this in one place, if this ever changes.
        /// This is the width of a daily candlestick chart.
        /// </summary>
        public const int DAILY_CHART_WIDTH = 66;

        /// <summary>
        /// It's convenient to define this in one place, if this ever changes.
        /// This is the width of a weekly candlestick chart.
        /// </summary>
        public const int WEEKLY_CHART_WIDTH = 53;

        /// <summary>
        /// One or more new images are available.
        /// </summary>
        public event CachedImageAvailable CachedImageAvailable;


        /// <summary>
        /// Normal priority images.  The most recently requested image is loaded first.
        /// </summary>
        private UniqueStack<ImageHolder> _normal = new UniqueStack<ImageHolder>();

        /// <summary>
        /// Only load low priority images when out of normal priority images.
        /// </summary>
        private UniqueStack<ImageHolder> _lowPriority = new UniqueStack<ImageHolder>();

        /// <summary>
        /// Every image that has been passed to the server or downloaded.  Either ready or in queue.
        /// </summary>
        private Dictionary<Key, ImageHolder> _all = new Dictionary<Key, ImageHolder>();

        /// <summary>
        /// How many outstanding requests we can send to the server before waiting for some of them to repond.
        /// We check this inside a lock.
        /// If we sent too many requests, we might have a long delay and not be able to send any requests to get
        /// the images the user is asking for now.
        /// </summary>
        private int _requestsAvailable = 50;

        public Bitmap GetAlert(string internalCode, bool lowPriority = false)
        {
            return Get(ALERTS, internalCode + ".gif", lowPriority);
        }

        public Bitmap GetFilter(string internalCode, bool lowPriority = false)
        {
            return Get(FILTERS, internalCode + ".gif", lowPriority);
        }

        public Bitmap Get(string location, string fileName, bool lowPriority = false, bool setTime = true)
        {
            ImageHolder ret;
            Key key;
            key.FileName = fileName;
            key.Location = location;
            lock (_mutex)
            {
                // Each location and file name pair gets exactly one holder for the life of the
                // manager, so later calls return the same Bitmap property, which stays null until
                // the download arrives.
                if (!_all.TryGetValue(key, out ret))
                {
                    ret = new ImageHolder(this, location, fileName);
                    _all.Add(key, ret);
                }
                // Images already sent or ready are never queued again, so repeated calls while a
                // download is in flight cost only the dictionary lookup.
                if ((ret.Status == Status.New) || (ret.Status == Status.LocalQueue))
                {
                    ret.Status = Status.LocalQueue;
                    if (lowPriority)
                    {
                        // A low priority request never demotes an image that is already in the normal queue.
                        if (!_normal.Contains(ret))
                        {
                            _lowPriority.Push(ret);
                        }
                    }
                    else
                    {
                        // Pushing an item already on the stack moves it to the top, so the image
                        // asked for most recently is sent first.
                        _normal.Push(ret);
                        // An image promoted to normal priority must leave the low priority stack
                        // so it is not popped and sent twice.
                        _lowPriority.Remove(ret);
                    }
                    CheckForWork();

                }
            }
            // Returns null until the image has loaded, and also when the downloaded bytes could
            // not be decoded; callers should redraw on CachedImageAvailable.
            return ret.Bitmap;
        }

        /// <summary>
        /// Used when the request failed, generally because the communication as idle too long.  This will ask for the
        /// image again, generally with a fresh interface.
        /// </summary>
        private void ReAdd(string location, string fileName)
        {
            // The setTime argument is passed through but Get does not read it.
            bool setTime = false;
            Get(location, fileName, false, setTime);
        }

        /// <summary>
        /// Send as many requests as allowed (and needed).
        /// </summary>
        private void CheckForWork()
        {
            lock (_mutex)
            {
                // Each send takes one slot and each response gives one back, so at most 50
                // requests are outstanding; with 50 in flight a new image waits in its queue until
                // a reply frees a slot.
                while (_requestsAvailable > 0)
                {
                    if (!_normal.Empty())
                        SendNow(_normal.Pop());
                    else
                    {
                        if (!_lowPriority.Empty())
                            SendNow(_lowPriority.Pop());
                        else
                            return;
                    }
                }
            }
        }

        private void SendNow(ImageHolder imageHolder)
        {
            // Runs under _mutex from CheckForWork, so the count cannot go below zero.
            _requestsAvailable--;
            imageHolder.SendNow();
        }

        private object _mutex = new object();
        internal ImageCacheManager(SendManager sendManager)
        {
            _sendManager = sendManager;
        }
        private readonly SendManager _sendManager;
        
        private void ReportSoon( )
        {
            lock (_mutex)
            {
                // Many images finishing close together raise a single event; the flag is cleared
                // before the event fires, so an image that arrives during the handler schedules
                // another report rather than being missed.
                if (!_reportIsPending)
                {
                    _reportIsPending = true;
                    ThreadPool.QueueUserWorkItem(ReportSoonCallback);
                }
            }
        }
        private volatile bool _reportIsPending = false;
        /// <summary>
        /// The only point of this function is to make sure the UI gets some CPU cycles before
        /// bothering it the first time.  That way it has a whole CPU cycle to draw the screen
        /// without having to compete with other sections for CPU cycles.
        /// </summary>
        /// <param name="unused"></param>
        private void ReportSoonCallback(object unused)
        {
            // Sleep(0) yields the rest of this time slice to other ready threads before the UI is
            // notified.
            Thread.Sleep(0);
            lock (_mutex)
            {
                _reportIsPending = false;
            }
            // Copying the delegate first keeps a handler removed on another thread from causing a
            // null call between the check and the invoke.
            CachedImageAvailable temp = CachedImageAvailable;
            if (temp != null)
                temp();
        }

        /// <summary>
        /// A stack that makes sure the same item is not on the stack twice.
        /// </summary>
        private class UniqueStack<T>
        {
            /// <summary>
            /// The front of the list is the top of the stack.
            /// </summary>
            private LinkedList<T> _asStack = new LinkedList<T>();

            /// <summary>
            /// Full list of what we saw.  Helps us keep track of duplicates quickly.  Stacks point to LinkedListNode for fast removal.
            /// </summary>
            private Dictionary<T, LinkedListNode<T>> _asMap = new Dictionary<T, LinkedListNode<T>>();

            public bool Contains(T item)
            {
                return _asMap.ContainsKey(item) ;
            }

            public void Remove(T item)
            {
                LinkedListNode<T> node;
                if (_asMap.TryGetValue(item, out node))
                {
                    _asMap.Remove(item);
                    _asStack.Remove(node);
                }
            }

            public bool Empty()
            {
                return 0 == _asMap.Count;
            }

            public T Pop()
            {
                // Returns default(T), which is null for ImageHolder, when empty; CheckForWork
                // checks Empty first so it never sees that value.
                if (Empty())
                    return default(T);
                var first = _asStack.First.Value;
                Remove(first);
                return first;
            }

            public void Push(T item)
            {
                // Removing first keeps each item on the stack at most once and lets Push move an
                // existing item to the top.
                Remove(item);
                _asMap[item] = _asStack.AddFirst(item);
            }
        }

        /// <summary>
        /// New means not yet queued, LocalQueue means waiting in one of the stacks, SentToServer
        /// means awaiting a reply, and Ready means a reply with a body arrived, even if it did not
        /// decode.
        /// </summary>
        private enum Status { New = 0, LocalQueue, SentToServer, Ready};

        private class ImageHolder
        {
            private readonly ImageCacheManager _imageCacheManager;
            public string Location { get; private set; }
            public string FileName { get; private set; }
            public Bitmap Bitmap { get; private set; }
            public Status Status { get; set; }

            public ImageHolder(ImageCacheManager imageCacheManager, string location, string fileName)
            {
                _imageCacheManager = imageCacheManager;
                Location = location;
                FileName = fileName;
            }

            public void SendNow()
            {
                Status = Status.SentToServer;
                _imageCacheManager._sendManager.SendMessage(TalkWithServer.CreateMessage("command", "download", "location", Location, "file", FileName), Response, false, null);
            }

            private void Response(byte[] body, object unused)
            {
                lock (_imageCacheManager._mutex)
                {
                    // The slot is returned before any other work so the retry below and
                    // CheckForWork can use it.
                    _imageCacheManager._requestsAvailable++;
                }
                if (null == body)
                {
                    // A null body means the request failed; resetting to New lets Get queue it
                    // again at normal priority.
                    Status = Status.New;
                    _imageCacheManager.ReAdd(Location, FileName);
                    return;
                }
                // Set before decoding, so an image whose bytes do not decode stays Ready with a
                // null Bitmap and is never requested again.
                Status = Status.Ready;
                try
                {
                    // Mono makes an unusable Bitmap of no bytes where .NET throws; either way there is no image.
                    var memoryStream = new MemoryStream(body);
                    if (body.Length > 0)
                        Bitmap = new System.Drawing.Bitmap(memoryStream);
                }
                catch
                {
                    
                }
                _imageCacheManager.ReportSoon();
                _imageCacheManager.CheckForWork();
            }
        }
        /// <summary>
        /// A struct of two strings gets value equality from the default ValueType.Equals, so two
        /// keys with the same location and file name find the same dictionary entry.
        /// </summary>
        private struct Key
        {
            public string Location;
            public string FileName;
        }
    }
}
