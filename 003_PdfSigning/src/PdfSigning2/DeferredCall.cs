/*
 * Holds one pending notification for a SecureTcpClient and delivers it when Invoke is called. Each
 * Set method stores an action code with its arguments, overwriting whatever was pending. Invoke
 * takes the code, clears the slot, calls the matching parent method under the parent's SyncRoot
 * lock, and then wakes waiters on that lock. IsIdle reports whether a notification is still
 * waiting.
 */
namespace PdfSigning2 {
    class DeferredCall {
        private const int ActionText = 2;
        private const int ActionResponse = 3;
        private const int ActionError = 4;
        private const int ActionFatalError = 5;
        private const int ActionCallback = 6;
        private const int ActionMessageError = 7;
        private const int ActionCancel = 8;
        /// <summary>
        /// Zero means nothing is pending. The Action constants start at 2, so 0 never matches one
        /// of them.
        /// </summary>
        private int action;
        private EngineException error;
        private string name;
        private object data1,
                       data2;
        private byte[] response;
        private string statusLine,
                       statusCode,
                       statusText;
        private bool[] nlFlag;
        private object syncRoot;
        private SecureTcpClient parent;

        internal DeferredCall(SecureTcpClient parent)
        {
            this.parent = parent;
            // The lock object is the parent's, so Invoke excludes any other code that locks the
            // same SyncRoot.
            syncRoot = parent.SyncRoot;
        }

        internal void SetError(EngineException ae)
        {
            action = ActionError;
            error = ae;
        }

        internal void SetMessageError(string name, EngineException ae)
        {
            action = ActionMessageError;
            this.name = name;
            error = ae;
        }

        internal void SetFatalError(EngineException ae)
        {
            action = ActionFatalError;
            error = ae;
        }

        internal void SetData(byte[] response, string statusLine, string statusCode, string statusDesc, bool[] nlFlag)
        {
            action = ActionResponse;
            this.response = response;
            this.statusLine = statusLine;
            this.statusCode = statusCode;
            statusText = statusDesc;
            this.nlFlag = nlFlag;
        }

        internal void SetText(string data)
        {
            action = ActionText;
            statusText = data;
        }

        internal void SetCallback(EngineException ae, object d1, object d2)
        {
            action = ActionCallback;
            error = ae;
            data1 = d1;
            data2 = d2;
        }

        /// <summary>
        /// Clears both data slots so a cancel does not carry arguments left over from an earlier
        /// SetCallback.
        /// </summary>
        internal void SetCancel(EngineException ae)
        {
            action = ActionCancel;
            error = ae;
            data1 = null;
            data2 = null;
        }

        internal void Invoke()
        {
            lock (syncRoot) {
                // The code is copied and cleared before dispatch. A Set made by the handler itself
                // therefore stays pending instead of being wiped, and IsIdle is already true while
                // the handler runs.
                int localAction = action;

                action = 0;
                switch (localAction) {
                case ActionText:
                    parent.FireSSLStatus(statusText);
                    break;
                case ActionResponse:
                    parent.FireSSLServerAuthentication(response, statusLine, statusCode, statusText, nlFlag);
                    break;
                case ActionCallback:
                    parent.OnSslResult(error, data1, data2);
                    break;
                case ActionCancel:
                    parent.OnSslHandshakeComplete(error);
                    break;
                case ActionError:
                    parent.SetConnectionResult(error);
                    break;
                case ActionMessageError:
                    parent.ReportConnectionStatus(name, error);
                    break;
                case ActionFatalError:
                    parent.RaiseDisconnected(error);
                    break;
                }
                
                // Runs even when nothing was pending. It wakes every thread waiting on syncRoot
                // after the handler's effects are in place.
                SystemUtilities.NotifyAllWaiters(syncRoot);
            }
        }

        internal bool IsIdle()
        {
            return action == 0;
        }
    }
}
