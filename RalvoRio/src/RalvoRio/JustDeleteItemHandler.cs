/*
 * Remembers recently deleted paths so callers can ask whether a path was just deleted, and whether
 * the deleting process was explorer.exe. Both add methods store the lowercased, trimmed path and
 * the current time in one static list shared by all instances, kept in arrival order.
 * isJustDelItem answers within a 2-second window and prunes old entries. isJustDelItemByProcess
 * uses up the oldest entry for the path.
 */
using System;
using System.Collections.Generic;
using Obsaza.Utility;

namespace RalvoRio {
    internal class JustDeleteItemHandler {
        static private SortedList<long, FINFO> inDeleteEvent = new SortedList<long, FINFO>();
        private struct FINFO {
            public bool isFolder;
            public string Path;
            public DateTime DelTime;
            public string ProcessName;
        }
        static private long inIndex = 0;
        private long GetIndex() {
            return inIndex++;
        }
        /// <summary>
        /// A match counts for JustDelCheckSec seconds, isJustDelItem prunes entries at
        /// JustDelKeepSec, and the process check accepts only entries younger than ProcessCheckSec.
        /// </summary>
        private int JustDelCheckSec = 2;
        private int JustDelKeepSec = 5;
        private int ProcessCheckSec = 1;
        public void Add_DeleteEvent(string path, bool isFolder) {
            FINFO Finfo = new FINFO();
            string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            Finfo.Path = path2;
            Finfo.isFolder = isFolder;
            Finfo.DelTime = System.DateTime.Now;
            lock (inDeleteEvent)
                inDeleteEvent.Add(GetIndex(), Finfo);
        }
        /// <summary>
        /// An entry 1.5 s old matches, and one 3 s old does not but is kept until it reaches 5 s.
        /// The scan stops at the first match, so entries after it are not pruned on that call.
        /// </summary>
        public bool isJustDelItem(string path) {
            bool RES = false;
            string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            HashSet<long> DeleteList = new HashSet<long>();
            lock (inDeleteEvent)
            foreach (KeyValuePair<long, FINFO> k1 in inDeleteEvent) {
                long now = System.DateTime.Now.Ticks;
                double elapsedSecs = new TimeSpan(now - k1.Value.DelTime.Ticks).TotalSeconds;
                if (k1.Value.Path == path2) {
                    if (elapsedSecs < JustDelCheckSec) {
                        RES = true;
                        break;
                    }
                }
                if (elapsedSecs >= JustDelKeepSec) {
                    DeleteList.Add(k1.Key);
                }
            }
            lock (inDeleteEvent)
            foreach (long index in DeleteList) {
                try {
                    inDeleteEvent.Remove(index);
                } catch {
                }
            }
            return RES;
        }
        public void Add_DeleteEventP(string path, bool isFolder, string Process) {
            FINFO Finfo = new FINFO();
            string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            Finfo.Path = path2;
            Finfo.isFolder = isFolder;
            Finfo.ProcessName = Process;
            Finfo.DelTime = System.DateTime.Now;
            lock (inDeleteEvent)
                inDeleteEvent.Add(GetIndex(), Finfo);
        }
        /// <summary>
        /// Only the oldest entry for the path is examined, and it is always removed. Under 1 second
        /// old, the result is true when whether its process ends in \explorer.exe agrees with
        /// isExplorerEXE; otherwise it is false. Each removal is followed at once by break, so
        /// enumeration never continues over a changed list.
        /// </summary>
        public bool isJustDelItemByProcess(string path, bool isExplorerEXE) {
            bool RES = false;
            string path2 = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            lock (inDeleteEvent)
            foreach (KeyValuePair<long, FINFO> k1 in inDeleteEvent) {
                if (k1.Value.Path == path2) {
                    long now = System.DateTime.Now.Ticks;
                    double elapsedSecs = new TimeSpan(now - k1.Value.DelTime.Ticks).TotalSeconds;
                    if (elapsedSecs < ProcessCheckSec) {
                        if (isExplorerEXE) {
                            // A null process name, as stored by Add_DeleteEvent, counts as not
                            // explorer.exe.
                            if ((k1.Value.ProcessName ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(@"\explorer.exe")) {
                                RES = true;
                            } else {
                                RES = false;
                            }
                        } else {
                            if ((k1.Value.ProcessName ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith(@"\explorer.exe")) {
                                RES = false;
                            } else {
                                RES = true;
                            }
                        }
                        inDeleteEvent.Remove(k1.Key);
                        break;
                    }
                    RES = false;
                    inDeleteEvent.Remove(k1.Key);
                    break;
                }
            }
            return RES;
        }
    }
}
