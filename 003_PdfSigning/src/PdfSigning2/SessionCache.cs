/*
 * Keeps resumable sessions in memory. CachedSession carries an id, master secret, server name,
 * creation time and optional ticket data. It judges its own validity either from a ticket lifetime
 * in seconds or from a fixed ten-hour limit. SessionCache maps the text key of each id to its
 * session under one lock. Store evicts entries when the count passes the capacity, and Retrieve
 * drops an expired entry when it is looked up.
 */
using App.CertificateStorage;
using System;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS session.
    /// </summary>
    internal class CachedSession
    {

        public const long MaxSessionLifetimeMs = 36000000; // 10 hours in ms

        private byte[] sessionId;
        private byte[] masterSecret;
        private long creationTime;
        private string serverName;
        private long ticketLifetime;
        private long initialTicketAge;
        private int flags;
        private byte[] ticket = PdfConstants.EmptyBytes;
        private byte[] nonce = PdfConstants.EmptyBytes;

        public CachedSession(byte[] id, byte[] secret)
        {
            sessionId = id;
            masterSecret = secret;
            // The creation time is the starting point for both expiry and ticket age.
            creationTime = ArrayUtil.CurrentTimeMillis();
        }

        public void Assign(byte[] id, byte[] secret, byte[] ticketNonce, long lifetime, string host)
        {
            // This short form records no ticket, a zero initial age and zero flags.
            AssignDetails(id, secret, ticketNonce, lifetime, 0, PdfConstants.EmptyBytes, host, 0);
        }

        public void AssignDetails(byte[] id, byte[] secret, byte[] ticketNonce, long lifetime, long ticketAge, byte[] sessionTicket, string host, int sessionFlags)
        {
            sessionId = id;
            masterSecret = secret;
            // Reassigning restarts the clock, so age and expiry count from this call rather than
            // from construction.
            creationTime = ArrayUtil.CurrentTimeMillis();
            serverName = host;
            ticketLifetime = lifetime;
            initialTicketAge = ticketAge;
            ticket = sessionTicket;
            nonce = ticketNonce;
            flags = sessionFlags;
        }

        public byte[] GetSessionId()
        {
            return sessionId;
        }

        public byte[] GetMasterSecret()
        {
            return masterSecret;
        }

        public bool IsTicketed()
        {
            // A session counts as ticketed if it has a positive initial age or a non-empty ticket,
            // even when no nonce was stored.
            return initialTicketAge > 0 || ticket.Length != 0;
        }

        public byte[] GetNonce()
        {
            return nonce;
        }

        public byte[] GetTicket()
        {
            return ticket;
        }

        public long GetTicketAge()
        {
            // The age is elapsed milliseconds plus the initial age; a session created 2,000 ms ago
            // with an initial age of 500 gives 2,500.
            return ArrayUtil.CurrentTimeMillis() - creationTime + initialTicketAge;
        }

        public int GetFlags()
        {
            return flags;
        }

        public void SetServerName(string host)
        {
            serverName = host;
        }

        public bool MatchesServerName(string host)
        {
            if (host == null)
            {
                return false;
            }

            // string.Equals here is ordinal and case-sensitive, and a null serverName never
            // matches.
            return host.Equals(serverName);
        }

        public string GetSessionIdKey() // get key string
        {
            return EncodeKey(sessionId);
        }

        // session is valid sessions have a Ticket or an expiration time set greater than or equal to time of check
        public bool IsValid()
        {
            // A non-empty nonce, not the ticket, selects ticket expiry. ticketLifetime is in
            // seconds, so a lifetime of 7200 keeps the session valid for 7,200,000 ms after
            // creation.
            if (nonce.Length != 0)
            {
                // if the session was paired with a ticket, then use the ticket
                // session expiration time
                return ArrayUtil.CurrentTimeMillis() < creationTime + ticketLifetime * 1000;
            }
            else if (sessionId == null || sessionId.Length == 0)
            {
                // Without a nonce, a session with a null or empty id is never valid.
                return false;
            }

            // Otherwise the fixed ten-hour limit applies.
            return ArrayUtil.CurrentTimeMillis() < creationTime + MaxSessionLifetimeMs;
        }

        // test if this session has been created more recently than oldSession
        public bool IsOlderThan(CachedSession oldSession)
        {
            if (oldSession == null)
            {
                return true;
            }

            // Returns true when this session was created earlier than the argument; a null
            // argument also returns true, so the first session in a scan becomes the initial
            // oldest.
            return creationTime < oldSession.creationTime;
        }

        public static string EncodeKey(byte[] id)
        {
            // Equal ids give equal text keys, and those keys are what Store and Retrieve index on.
            return StringHelper.BytesAsText(CopyContext.HexDigitBytes(id, true));
        }

        public bool MatchesSessionId(byte[] id)
        {
            // Lengths are compared first so the loop never indexes past the end of sessionId.
            if (id.Length != sessionId.Length)
            {
                return false;
            }

            for (int i = 0; i < id.Length; i++)
            {
                if (id[i] != sessionId[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// A basic in-memory cache and cleanup manager used for storing SSL/TLS session ids.
    /// </summary>
    internal class SessionCache
    {
        public const int DefaultCapacity = 200;

        public int GetCapacity()  // cache size 
        {
            return capacity;
        }
        public void SetCapacity(int size)
        {
            capacity = size;
        }
        public void Store(CachedSession session)
        {
            lock (syncRoot)
            {
                // A session with the same key replaces the one already stored.
                SystemUtilities.SetSynchronized(sessions, session.GetSessionIdKey(), session);
                if (SystemUtilities.GetDictionaryCount(sessions) > capacity)
                {
                    // The count is checked after insertion, so at the default capacity the 201st
                    // distinct entry triggers a purge.
                    PurgeSessions();
                }
            }
        }
        public CachedSession Retrieve(byte[] sessionId)
        {
            lock (syncRoot)
            {
                string key = CachedSession.EncodeKey(sessionId);
                CachedSession session = (CachedSession)SystemUtilities.GetSynchronized(sessions, key);
                if (session != null)
                {
                    // remove the session if it's expired
                    if (!session.IsValid())
                    {
                        // An expired session is cleared on lookup and reported as absent.
                        SystemUtilities.SetSynchronized(sessions, key, null);
                        session = null;
                    }
                }
                return session;
            }
        }

        // iterates over all the sessions and gets rid of any that have expired.
        private void PurgeSessions()
        {
            CachedSession oldest = null;
            System.Collections.IEnumerator enumerator = SystemUtilities.GetDictionaryKeyEnumerator(sessions);
            // Keys to remove are collected during the walk and cleared afterwards, so the key set
            // does not change while it is being enumerated.
            ObjectList removeSessions = new ObjectList();
            while (enumerator.MoveNext())
            {
                string key = (string)enumerator.Current;
                CachedSession tsi = (CachedSession)SystemUtilities.GetSynchronized(sessions, key);
                // Null values are skipped, which matches how entries are cleared elsewhere.
                if (tsi != null)
                {
                    if (!tsi.IsValid())
                    {
                        // remove any expired sessions
                        removeSessions.Add(key);
                    }
                    if (tsi.IsOlderThan(oldest))
                    {
                        oldest = tsi;
                    }
                }
            }

            // first remove the oldest if it still exists
            if (oldest != null)
            {
                // The oldest entry is cleared even if it is still valid, so each purge frees at
                // least one live slot whenever one exists.
                SystemUtilities.SetSynchronized(sessions, oldest.GetSessionIdKey(), null);
            }

            for (int i = 0; i < removeSessions.Count; i++)
            {
                SystemUtilities.SetSynchronized(sessions, (string)removeSessions[i], null);
            }
        }

        /// <summary>
        /// Keys are EncodeKey strings, and all access goes through Store and Retrieve under
        /// syncRoot; PurgeSessions runs only inside Store's lock.
        /// </summary>
        System.Collections.Hashtable sessions = new System.Collections.Hashtable();
        object syncRoot = new object();
        int capacity = DefaultCapacity;

    }
}
