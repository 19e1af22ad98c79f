/*
 * Holds a labelled byte payload with an active flag, exposed through get and set methods and
 * duplicated by Clone.
 */
namespace PdfSigning2 {
internal class PayloadRecord : CloneableBase {
private bool isActive; 
private string label = ""; 
private byte[] payload = new byte[0]; 
public PayloadRecord() {
}
public PayloadRecord(string label, byte[] payload, bool isActive) {
this.label = label;
this.payload = payload;
this.isActive = isActive;
}
public string GetLabel() {
return label;
}
public byte[] GetPayload() {
return payload;
}
public bool GetIsActive() {
return isActive;
}
public void SetPayload(byte[] value) {
payload = StringHelper.CopyBytes(value);
}
public void SetIsActive(bool value) {
isActive = value;
}
public void SetLabel(string value) {
label = value;
}
public override object Clone() {
// MemberwiseClone is shallow, so the clone and the original share one payload array until either
// calls SetPayload.
return base.MemberwiseClone();
}
}
}
