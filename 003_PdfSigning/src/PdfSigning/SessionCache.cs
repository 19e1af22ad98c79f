/*
 * Keeps sessions in a lock-guarded table keyed by the hex encoding of their identifiers, so
 * lookups by raw identifier bytes reach the same entry. Expired entries are cleared lazily when
 * looked up. An insert that pushes the count past capacity triggers a sweep that clears the oldest
 * entry together with every expired one.
 */
namespace PdfSigning
{
using System.Collections;
internal class SessionCache
{
	public const int DefaultCapacity = 200;

	private System.Collections.Hashtable _sessions = new System.Collections.Hashtable();
	private object _syncRoot = new object();

	private int _capacity = 200;

	public int GetCapacity()
	{
		return _capacity;
	}

	public void SetCapacity(int capacity)
	{
		_capacity = capacity;
	}

	public void AddSession(CachedSession session)
	{
		lock (_syncRoot)
		{
			// An entry with the same identifier is replaced, so adding the same session twice does
			// not grow the table.
			CoreUtilities.SyncSet(_sessions, session.GetSessionIdHex(), session);
			if (CoreUtilities.CountDictionary(_sessions) > _capacity)
			{
				RemoveStaleSessions();
			}
		}
	}

	public CachedSession FindSession(byte[] sessionId)
	{
		lock (_syncRoot)
		{
			string key = CachedSession.EncodeSessionId(sessionId);
			CachedSession session = (CachedSession)CoreUtilities.SyncGet(_sessions, key);
			if (session != null && !session.IsValid())
			{
				// The expired entry is set to null so it is not handed out again.
				CoreUtilities.SyncSet(_sessions, key, null);
				session = null;
			}
			return session;
		}
	}

	private void RemoveStaleSessions()
	{
		CachedSession oldest = null;
		System.Collections.IEnumerator keys = CoreUtilities.GetDictionaryKeyEnumerator(_sessions);
		App.Core.ObjectList stale = new App.Core.ObjectList();
		// Keys are only collected during the scan and cleared after it ends, so the table is not
		// changed while being enumerated.
		while (keys.MoveNext())
		{
			string key = (string)keys.Current;
			CachedSession session = (CachedSession)CoreUtilities.SyncGet(_sessions, key);
			if (session != null)
			{
				if (!session.IsValid())
				{
					stale.Add(key);
				}
				if (session.IsOlderThan(oldest))
				{
					oldest = session;
				}
			}
		}

		// One oldest entry is cleared on every overflow even if it is still valid; at capacity
		// 200, the 201st add clears it plus any expired ones.
		if (oldest != null)
		{
			CoreUtilities.SyncSet(_sessions, oldest.GetSessionIdHex(), null);
		}

		for (int i = 0; i < stale.Count; i++)
		{
			CoreUtilities.SyncSet(_sessions, (string)stale[i], null);
		}
	}
}

}
