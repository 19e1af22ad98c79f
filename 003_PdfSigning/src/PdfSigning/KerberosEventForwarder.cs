/*
 * Passes Kerberos log events to an HttpConnection, prefixing each message with [Kerberos].
 * LogMessage drops its description and LogDirection logs at level 3. After DetachLogger clears the
 * connection, both calls do nothing.
 */
namespace PdfSigning {
    internal class KerberosEventForwarder : KerberosHandlerBase {
        HttpConnection _connection;
        public KerberosEventForwarder(object owner, object context, HttpConnection connection)
          : base(owner, context) {
            _connection = connection;
        }

        public override void LogMessage(int direction, string message, string description) {
            if (_connection != null) {
                _connection.LogAtLevel(direction, "[Kerberos] " + message, "Kerberos");
            }
        }

        public override void LogDirection(int direction, string description) {
            if (_connection != null) {
                _connection.LogAtLevel(3, "[Kerberos] Direction: " + direction +
                  ", Description: " + description, "Kerberos");
            }
        }

        public void DetachLogger() {
            _connection = null;
        }
    }
}
