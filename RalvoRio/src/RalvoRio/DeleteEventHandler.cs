/*
 * Queues delete requests and sends them to the server one at a time, oldest first, on a background
 * thread. Add_DeleteEvent normalizes the path and enqueues it under a lock on the static queue. It
 * then drops queued items that lie inside a newly queued folder and starts a sender thread if this
 * instance has none running. The sender takes the lowest key, calls InfoRelay.API_DeleteFitem
 * outside the lock, and then removes the entry.
 */
using System;
using System.Collections.Generic;
using Obsaza.Utility;

namespace RalvoRio {
    internal class DeleteEventHandler {
        /// <summary>
        /// Static, so all instances share one queue; keys come from a static counter incremented
        /// under the lock, so key order is arrival order.
        /// </summary>
        static private SortedList<long, FINFO> inDeleteEvent = new SortedList<long, FINFO>();
        private struct FINFO {
            public bool isFolder;
            public string FID;
            public string Path;
            public string UserID;
            public bool isGW;
        }

        private bool CheckFlag = false;
        private InfoRelay inIR = null;
        public DeleteEventHandler(ref InfoRelay IR) {
            inIR = IR;
        }

        static private long inIndex = 0;
        private long GetIndex() {
            return inIndex++;
        }
        public void Add_DeleteEvent(string path, string FID, bool isFolder, string inUser, bool isGW) {
            FINFO Finfo = new FINFO();
            // Lowercasing with the invariant culture, trimming and adding a trailing backslash to
            // folders make the prefix test in ClearChildDeleteEvent match only real descendants.
            string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            if (isFolder) {
                if (path2.EndsWith("\\") == false) {
                    path2 = path2 + "\\";
                }
            }
            Finfo.Path = path2;
            Finfo.isFolder = isFolder;
            Finfo.FID = FID;
            Finfo.UserID = inUser;
            Finfo.isGW = isGW;
            lock (inDeleteEvent) {
                inDeleteEvent.Add(GetIndex(), Finfo);
                ClearChildDeleteEvent(path2, isFolder);
                StartSendThread();
            }
        }
        private void StartSendThread() {
            // Runs only under the queue lock, and BackgroundTask clears the flag in the same
            // locked step where it finds the queue empty, so a later add starts a fresh thread.
            if (CheckFlag == false) {
                CheckFlag = true;
                System.Threading.Thread sender = new System.Threading.Thread(BackgroundTask);
                sender.Start();
            }
        }
        private void BackgroundTask() {
            while (true) {
                lock (inDeleteEvent) {
                    if (inDeleteEvent.Count == 0) {
                        CheckFlag = false;
                        return;
                    }
                }
                // Called outside the lock, so Add_DeleteEvent is not held up while a server call
                // is in progress.
                SendFirstEvent();
            }
        }
        /// <summary>
        /// Example: with c:\a\b.txt queued, adding folder c:\a (stored as c:\a\) removes b.txt but
        /// keeps c:\ab.txt and the folder entry itself. Keys are gathered before removal because a
        /// SortedList cannot change while it is being enumerated.
        /// </summary>
        private void ClearChildDeleteEvent(string path, bool isFolder) {
            if (isFolder) {
                string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                if (path2.EndsWith("\\") == false) {
                    path2 = path2 + "\\";
                }
                SortedSet<long> tKeys = new SortedSet<long>();
                foreach (KeyValuePair<long, FINFO> k1 in inDeleteEvent) {
                    tKeys.Add(k1.Key);
                }
                for (int i = 0; i < tKeys.Count; i++) {
                    HashSet<long> RmList = new HashSet<long>();
                    foreach (KeyValuePair<long, FINFO> k1 in inDeleteEvent) {
                        if (k1.Value.Path.StartsWith(path2) == true) {
                            if (k1.Value.Path != path2) {
                                RmList.Add(k1.Key);
                            }
                        }
                    }
                    foreach (long index in RmList) {
                        try {
                            inDeleteEvent.Remove(index);
                        } catch {
                        }
                    }
                    if (inDeleteEvent.Count == 0) {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// If the entry was removed after it was picked, for example as a child of a newer folder,
        /// nothing is sent. A "999" reply triggers one repeat, and the entry is removed whatever
        /// the second reply is.
        /// </summary>
        private void SendDeleteEvent(long key) {
            FINFO Finfo;
            lock (inDeleteEvent) {
                if (inDeleteEvent.TryGetValue(key, out Finfo) == false) {
                    return;
                }
            }
            string value = inIR.API_DeleteFitem(Finfo.UserID, Finfo.FID, Finfo.isFolder, Finfo.isGW);
            if (value == "999") {
                value = inIR.API_DeleteFitem(Finfo.UserID, Finfo.FID, Finfo.isFolder, Finfo.isGW);
            }
            lock (inDeleteEvent) {
                inDeleteEvent.Remove(key);
            }
        }
        public void SendFirstEvent() {
            long key;
            lock (inDeleteEvent) {
                key = System.Linq.Enumerable.First(inDeleteEvent).Key;
            }
            SendDeleteEvent(key);
        }
    }

}
