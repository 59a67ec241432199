using System;
using System.Collections.Generic;
using System.Threading;
using Skald.Util;

namespace Skald.Server
{
    // A Discord message that the server edits in place instead of posting again.
    //
    // The server posts once with ?wait=true, remembers the message id, and every later update
    // is a PATCH to the same message.
    //
    // What is remembered with the id is a fingerprint of the webhook URL it was posted to, so a
    // different webhook gets its own message rather than editing this one.
    //
    // A deleted message comes back as a plain 404: the server forgets the id and posts a new one.
    internal static class Pinned
    {
        // One send in flight per name, so two updates never post two messages for one name.
        private static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>();

        private sealed class Slot
        {
            /// <summary>
            /// 0 means the slot is free and 1 means a send is in flight. It is claimed by
            /// CompareExchange in Update and released in Send's finally block.
            /// </summary>
            public int Busy;
            // What the worker found out, for the timer to act on the next time it runs. Only
            // ever written by one send at a time, which is what Busy is for.
            public volatile string Learned;
            public volatile bool Forget;
            /// <summary>
            /// Set at most once per slot, and Reset clears it. Only the first failure for a name is
            /// logged.
            /// </summary>
            public bool Warned;
        }

        public static void Reset()
        {
            lock (Slots)
            {
                Slots.Clear();
            }
        }

        private static Slot For(string name)
        {
            lock (Slots)
            {
                Slot slot;
                if (!Slots.TryGetValue(name, out slot))
                {
                    slot = new Slot();
                    Slots[name] = slot;
                }
                return slot;
            }
        }

        // Called from the timer, which applies what the workers reported to the world store.
        public static void Collect()
        {
            // The worker threads never touch the world store. Results stay in the slot until the
            // store is loaded and the timer applies them here.
            if (!SkaldStore.Loaded)
            {
                return;
            }
            List<KeyValuePair<string, Slot>> all;
            lock (Slots)
            {
                all = new List<KeyValuePair<string, Slot>>(Slots);
            }
            foreach (var entry in all)
            {
                var slot = entry.Value;
                // Forget is applied before Learned. When a 404 leads to a repost, the new id is
                // stored after the old entries are removed, not wiped by them.
                if (slot.Forget)
                {
                    slot.Forget = false;
                    // The hook fingerprint stays: IdFor reads it before Update writes it again, so
                    // dropping it would make the repost's own id count for nothing.
                    SkaldStore.World.Pinned.Remove(entry.Key);
                    SkaldStore.MarkDirty();
                }
                string learned = slot.Learned;
                if (learned != null)
                {
                    slot.Learned = null;
                    SkaldStore.World.Pinned[entry.Key] = learned;
                    SkaldStore.MarkDirty();
                }
            }
        }

        public static string IdFor(string name, string url)
        {
            if (!SkaldStore.Loaded)
            {
                return null;
            }
            string id;
            if (!SkaldStore.World.Pinned.TryGetValue(name, out id) || string.IsNullOrEmpty(id))
            {
                return null;
            }
            string hook;
            if (!SkaldStore.World.PinnedHook.TryGetValue(name, out hook))
            {
                return null;
            }
            // The id only counts for the webhook it was posted to.
            return hook == Fingerprint(url) ? id : null;
        }

        // Returns true only when a send was queued; false when there was nothing to send or a
        // send for this name is still in flight.
        public static bool Update(string name, string url, string json)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(json))
            {
                return false;
            }
            var slot = For(name);
            // If a send is still in flight, this update is dropped rather than queued. The caller
            // has to send again on a later tick.
            if (Interlocked.CompareExchange(ref slot.Busy, 1, 0) != 0)
            {
                return false;
            }
            // Read before the hook is rewritten below, so a changed webhook still sees the old
            // fingerprint and gets null.
            string id = IdFor(name, url);
            // Remember the webhook this name now posts to, for the next IdFor.
            string hook = Fingerprint(url);
            if (SkaldStore.Loaded)
            {
                string had;
                if (!SkaldStore.World.PinnedHook.TryGetValue(name, out had) || had != hook)
                {
                    SkaldStore.World.PinnedHook[name] = hook;
                    SkaldStore.MarkDirty();
                }
            }
            // Send receives the id captured here. An id that arrives later is only used by updates
            // made after Collect has stored it.
            ThreadPool.QueueUserWorkItem(_ => Send(name, slot, url, id, json));
            return true;
        }

        // A last edit made on the calling thread, with a short timeout. Failures are ignored.
        public static void Finish(string name, string url, string json)
        {
            string id = IdFor(name, url);
            // With no stored id there is nothing to edit. Finish never posts, so it cannot leave
            // behind a message that no later run knows about.
            if (id == null || string.IsNullOrEmpty(url))
            {
                return;
            }
            try
            {
                string body;
                // This blocks the caller for up to 4 seconds. Any exception is swallowed.
                DiscordNotifier.Http("PATCH", MessageUrl(url, id), json, 4000, out body);
            }
            catch (Exception)
            {
            }
        }

        private static void Send(string name, Slot slot, string url, string id, string json)
        {
            try
            {
                string body;
                if (id != null)
                {
                    int edited = DiscordNotifier.Send("PATCH", MessageUrl(url, id), json, 10000, out body);
                    if (edited >= 200 && edited < 300)
                    {
                        return;
                    }
                    // Only a 404 counts as a deleted message. Any other failure keeps the stored
                    // id, so the next update tries the edit again instead of posting a duplicate.
                    if (edited != 404)
                    {
                        Warn(slot, "Discord refused an edit to the " + name + " message (HTTP " + edited + ").");
                        return;
                    }
                    // The message was deleted: forget it and post a new one.
                    slot.Forget = true;
                }

                // wait=true makes the webhook send back the created message, which is where the id
                // comes from.
                int status = DiscordNotifier.Send("POST", WithQuery(url, "wait=true"), json, 10000, out body);
                if (status < 200 || status >= 300)
                {
                    Warn(slot, "Discord refused the " + name + " message (HTTP " + status +
                        "). Check the webhook URL.");
                    return;
                }

                string newId = Json.Parse(body).GetString("id", null);
                if (string.IsNullOrEmpty(newId))
                {
                    return;
                }
                // Handed to the timer, which owns the world save.
                slot.Learned = newId;
                SkaldPlugin.Log.LogInfo("Posted the " + name + " message to Discord. Pin it to keep it handy.");
            }
            catch (Exception e)
            {
                Warn(slot, "Discord " + name + " update failed: " + e.Message);
            }
            finally
            {
                // Busy is released on every path, including returns and exceptions, so a failed
                // send never locks the name for good.
                slot.Busy = 0;
            }
        }

        private static void Warn(Slot slot, string message)
        {
            if (slot.Warned)
            {
                return;
            }
            slot.Warned = true;
            // The message is passed through Redact before logging, because it may carry webhook
            // details.
            SkaldPlugin.Log.LogWarning(DiscordNotifier.Redact(message) + " Further failures stay quiet.");
        }

        // https://discord.com/api/webhooks/123/tok + "?wait=true" + "abc"
        //   -> https://discord.com/api/webhooks/123/tok/messages/abc?wait=true
        public static string MessageUrl(string url, string messageId)
        {
            int q = url.IndexOf('?');
            // Any query is split off and the trailing slashes trimmed before "/messages/" is
            // added, so the query still ends up after the id.
            string bare = (q >= 0 ? url.Substring(0, q) : url).TrimEnd('/');
            string query = q >= 0 ? url.Substring(q) : "";
            return bare + "/messages/" + messageId + query;
        }

        // Appends one query pair, whether or not the URL already has a query.
        public static string WithQuery(string url, string pair)
        {
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + pair;
        }

        // FNV-1a 32-bit, hex: tells one webhook from another without storing its secret in the
        // world file. Not a security boundary.
        public static string Fingerprint(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }
            unchecked
            {
                // Standard FNV-1a offset basis and prime. Each UTF-16 char is mixed in whole, and
                // unchecked lets the multiply wrap around mod 2^32.
                uint hash = 2166136261;
                foreach (char c in url)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // Always 8 lowercase hex digits. An empty or null URL instead gives the empty
                // string.
                return hash.ToString("x8");
            }
        }
    }
}
