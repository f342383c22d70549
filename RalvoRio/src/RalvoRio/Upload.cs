/*
 * Tracks file-deletion events. JustDeleteItemHandler keeps a static, time-stamped list of deleted
 * paths so callers can ask whether a path was deleted moments ago, optionally checking whether
 * Explorer did it. DeleteEventHandler queues delete requests in a static sorted list, drops queued
 * items inside a newly deleted folder, and drains the queue oldest first on a separate thread
 * through InfoRelay.API_DeleteFitem. Both handlers lowercase and trim paths on add and on lookup,
 * so matches ignore case and surrounding whitespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obsaza.Utility;

namespace RalvoRio
{
    /// <summary>
    /// 短時間（1秒以内に全削除→元のファイルに戻す作業例）に作られて消えたファイルを3秒間リストで管理するハンドラー
    /// </summary>
    class JustDeleteItemHandler
    {
        /// <summary>
        /// フォルダかどうか
        /// パス
        /// 登録時刻
        /// </summary>
        private struct FINFO
        {
            public Boolean isFolder;
            public string Path;
            public DateTime DelTime;
            /// <summary>
            /// Set only by Add_DeleteEventP. Entries from Add_DeleteEvent leave it null, which the
            /// process check treats as an empty string.
            /// </summary>
            public string ProcessName;
        }

        /// <summary>
        /// 最終キーを保持
        /// </summary>
        private static long inIndex = 0;

        /// <summary>
        /// Static and shared by every instance, like the key counter.
        /// </summary>
        private static SortedList<long, FINFO> inDeleteEvent = new SortedList<long, FINFO>();

        /// <summary>
        /// Post-increments the counter, returning 0, 1, 2 and so on in call order, so the list
        /// iterates oldest first.
        /// </summary>
        private long GetIndex()
        {
            return inIndex++;
        }

        /// <summary>
        /// 追加
        /// </summary>
        /// <param name="path"></param>
        public void Add_DeleteEvent(string path, Boolean isFolder)
        {
            // No duplicate check is made, so the same path can sit under several keys.
            var f = new FINFO();
            var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            f.Path = cp;
            f.isFolder = isFolder;
            f.DelTime = DateTime.Now;
            inDeleteEvent.Add(GetIndex(), f);
        }

        // Delete時に,1.0秒以内の時にONにするとよい
        private int JustDelCheckSec = 2;
        /// <summary>
        /// isJustDelItem prunes entries at least this many seconds old. An entry aged 3 seconds no
        /// longer matches but is still listed.
        /// </summary>
        private int JustDelKeepSec = 5;
        /// <summary>
        /// Age limit in seconds used by isJustDelItemByProcess.
        /// </summary>
        private int ProcessCheckSec = 1;

        /// <summary>
        /// JustDelCheckSec 秒以内に削除された同じパスがあればTRUEを返し、JustDelKeepSec 秒以上経過したものをリストから削除する
        /// </summary>
        /// <param name="path"></param>
        public Boolean isJustDelItem(string path)
        {
            Boolean rtn = false;
            var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            // remove
            HashSet<long> removeSet = new HashSet<long>();
            // Scans oldest first. A match breaks out early, so entries after it are not pruned on
            // that call. For example, a same-path entry 1.5 s old returns true, while one 6 s old
            // is marked for removal.
            foreach (KeyValuePair<long, FINFO> item in inDeleteEvent)
            {
                var now = DateTime.Now.Ticks;
                FINFO fi = item.Value;
                var diff = new TimeSpan(now - fi.DelTime.Ticks);
                var diffSecond = diff.TotalSeconds;
                if (item.Value.Path == cp && (diffSecond < JustDelCheckSec))
                {
                    rtn = true;
                    break;
                }
                if (diffSecond >= JustDelKeepSec)
                {
                    removeSet.Add(item.Key);
                }
            }

            // Keys are removed only after the enumeration ends, because changing a SortedList
            // during foreach throws.
            foreach (var rkey in removeSet)
            {
                try
                {
                    inDeleteEvent.Remove(rkey);
                }
                catch { }
            }
            return rtn;
        }

        /// <summary>
        /// 追加
        /// </summary>
        /// <param name="path"></param>
        public void Add_DeleteEventP(string path, Boolean isFolder, string Process)
        {
            // Same as Add_DeleteEvent, but also records the deleting process for
            // isJustDelItemByProcess.
            var f = new FINFO();
            var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim(); ;
            f.Path = cp;
            f.isFolder = isFolder;
            f.ProcessName = Process;
            f.DelTime = DateTime.Now;
            inDeleteEvent.Add(GetIndex(), f);
        }


        /// <summary>
        /// ProcessCheckSec 秒以内の時にONにするとよく、且つExporerによるアクションの場合TRUEを返す
        /// そして、1秒以内単位ではないアイテムをリストから削除する
        /// プロセス管理ではないリストは別途 isJustDelItem 呼出しする
        /// </summary>
        /// <param name="path"></param>
        public Boolean isJustDelItemByProcess(string path, Boolean isExplorerEXE)
        {
            Boolean rtn = false;
            var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            // remove
            foreach (KeyValuePair<long, FINFO> item in inDeleteEvent)
            {
                // Only the oldest entry for the path is examined. Whatever the result, that entry
                // is removed, so each recorded deletion answers one call at most.
                if (item.Value.Path == cp)
                {
                    var now = DateTime.Now.Ticks;
                    FINFO fi = item.Value;
                    var diff = new TimeSpan(now - fi.DelTime.Ticks);
                    var diffSecond = diff.TotalSeconds;
                    if (diffSecond < ProcessCheckSec)
                    {
                        if (isExplorerEXE)
                        {
                            // A bare "explorer.exe" with no preceding backslash does not match.
                            // Example: an entry 0.4 s old from "c:\windows\explorer.exe" gives
                            // true when isExplorerEXE is true and false when it is false.
                            if ((item.Value.ProcessName ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("\\explorer.exe"))
                            {
                                rtn = true;
                            }
                            else
                            {
                                rtn = false;
                            }
                        }
                        else
                        {
                            if ((item.Value.ProcessName ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).EndsWith("\\explorer.exe"))
                            {
                                rtn = false;
                            }
                            else
                            {
                                rtn = true;
                            }
                        }

                        // Breaking right after Remove stops the enumeration before the changed
                        // list can be iterated further.
                        inDeleteEvent.Remove(item.Key);
                        break;
                    }
                    else
                    {
                        // 対象のパスが1秒以上前のものだったので、このアイテムは処理しない筈だから、管理対象から削除する
                        rtn = false;
                        // A stale entry is dropped. Later entries for the same path are left for
                        // the next call.
                        inDeleteEvent.Remove(item.Key);
                        break;
                    }
                }
            }
            return rtn;
        }
    }

    /// <summary>
    /// 削除イベント保持用のハンドラー
    /// このクラス内にのみデータを保有
    /// 
    /// InfoRelayクラスに非同期的にDELETE処理を指示、暴走するスレッドを防止する
    /// 
    /// スレッドとしてデータを保持・・・
    /// </summary>
    class DeleteEventHandler
    {

        /// <summary>
        /// FIDからフォルダかどうか
        /// パス
        /// FID
        /// </summary>
        private struct FINFO
        {
            public Boolean isFolder;
            public string FID;
            public string Path;
            public string UserID;
            public Boolean isGW;
        }

        /// <summary>
        /// Per instance. It is true while this instance's send thread runs, and it is read and
        /// written only while SyncRoot is held.
        /// </summary>
        private Boolean CheckFlag = false;

        /// <summary>
        /// The relay that receives every API_DeleteFitem call.
        /// </summary>
        private InfoRelay inIR;

        /// <summary>
        /// Static lock guarding the shared queue, the key counter used under it, and CheckFlag.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// 最終キーを保持
        /// </summary>
        private static long inIndex = 0;

        /// <summary>
        /// Static and shared by every instance, like the key counter, while CheckFlag belongs to each
        /// instance. Keys only increase, so the lowest key is the oldest event.
        /// </summary>
        private static SortedList<long, FINFO> inDeleteEvent = new SortedList<long, FINFO>();


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="IR"></param>
        public DeleteEventHandler(ref InfoRelay IR)
        {
            inIR = IR;
        }

        private long GetIndex()
        {
            return inIndex++;
        }

        /// <summary>
        /// 追加
        /// </summary>
        /// <param name="path"></param>
        public void Add_DeleteEvent(string path, string FID, Boolean isFolder, string inUser, Boolean isGW)
        {
            var f = new FINFO();
            var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
            // A trailing backslash lets the child check match only items inside the folder. For
            // example, "C:\A" becomes "c:\a\", so "c:\ab.txt" is not treated as a child.
            if (isFolder && !cp.EndsWith("\\"))
            {
                cp = cp + "\\";
            }
            f.Path = cp;
            f.isFolder = isFolder;
            f.FID = FID;
            f.UserID = inUser;
            f.isGW = isGW;
            // Queueing, pruning children and starting the thread all happen under one lock, so the
            // send thread never sees a half-updated queue.
            lock (SyncRoot)
            {
                inDeleteEvent.Add(GetIndex(), f);
                // Queued entries inside the new folder are dropped, and the folder's own entry
                // stays. If the send thread is already sending one of those entries, its later
                // Remove simply finds nothing.
                ClearChildDeleteEvent(cp, isFolder);
                StartSendThread();
            }
        }

        /// <summary>
        /// イベント送信スレッド開始
        /// </summary>
        private void StartSendThread()
        {
            // Runs while the caller holds SyncRoot. The flag keeps this instance from starting a
            // second thread. A new Thread is a foreground thread by default, so it keeps the
            // process alive until the queue empties.
            if (!CheckFlag)
            {
                CheckFlag = true;
                Thread th = new Thread(BackgroundTask);
                th.Start();
            }
        }

        /// <summary>
        /// 保持しているデレートイベントを順に送信する・・・
        /// </summary>
        private void BackgroundTask()
        {
            while (true)
            {
                // The empty check and the flag reset share the lock with Add_DeleteEvent. An event
                // added after this thread exits therefore starts a new thread.
                lock (SyncRoot)
                {
                    if (inDeleteEvent.Count == 0)
                    {
                        CheckFlag = false;
                        return;
                    }
                }
                // The send happens outside the lock, so adds are not blocked during the network
                // call.
                SendFirstEvent();
            }
        }


        /// <summary>
        /// 子ディレクトリイベント削除
        /// </summary>
        /// <param name="path"></param>
        private void ClearChildDeleteEvent(string path, Boolean isFolder)
        {
            // Does nothing for files. For a folder, it removes every entry whose path starts with
            // the folder path but is not the folder itself. Example: with "c:\a\" queued,
            // "c:\a\b.txt" and "c:\a\sub\" are removed, while "c:\a\" and "c:\ab.txt" stay.
            if (isFolder)
            {
                var cp = path.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim();
                if (!cp.EndsWith("\\"))
                {
                    cp = cp + "\\";
                }

                var removeSet = new SortedSet<long>();
                foreach (KeyValuePair<long, FINFO> item in inDeleteEvent)
                {
                    removeSet.Add(item.Key);
                }

                for (var i = 0; i < removeSet.Count; i++)
                {
                    var down_bound = removeSet.Count;
                    HashSet<long> tRemoveSet = new HashSet<long>();

                    foreach (KeyValuePair<long, FINFO> item in inDeleteEvent)
                    {
                        // 同じかどうかを確認し
                        if ((item.Value.Path.StartsWith(cp)) && (item.Value.Path != cp))
                        {
                            tRemoveSet.Add(item.Key);
                        }
                    }
                    // Keys are removed after the scan, because changing the list inside its own
                    // foreach would throw.
                    foreach (var rkey in tRemoveSet)
                    {
                        try
                        {
                            inDeleteEvent.Remove(rkey);
                        }
                        catch { }
                    }
                    // Stops early once nothing is left to compare.
                    if (inDeleteEvent.Count == 0)
                        break;
                }
            }
        }

        /// <summary>
        /// 実際に送信する
        /// </summary>
        /// <param name="key"></param>
        private void SendDeleteEvent(long key)
        {
            // Reads the entry under the lock and returns quietly if it was already removed, for
            // example by ClearChildDeleteEvent. The relay call runs outside the lock.
            FINFO fi;
            lock (SyncRoot)
            {
                if (!inDeleteEvent.TryGetValue(key, out fi))
                {
                    return;
                }
            }
            var rtn = inIR.API_DeleteFitem(fi.UserID, fi.FID, fi.isFolder, fi.isGW);
            // A result of "999" triggers exactly one more call. No other result is inspected.
            if (rtn == "999")
            {
                rtn = inIR.API_DeleteFitem(fi.UserID, fi.FID, fi.isFolder, fi.isGW);
            }
            lock (SyncRoot)
            {
                // The entry stays first in the queue while it is sent, and it is removed afterward
                // whatever the outcome, so a failed delete is not queued again.
                inDeleteEvent.Remove(key);
            }
        }

        /// <summary>
        /// 最初のものを送る・・・
        /// </summary>
        public void SendFirstEvent()
        {
            long fi_key;
            lock (SyncRoot)
            {
                // The lowest key is the oldest event. First() throws on an empty list, so events
                // must be queued before this is called, and BackgroundTask checks for that first.
                fi_key = inDeleteEvent.First().Key;
            }
            SendDeleteEvent(fi_key);
        }
    }
}
