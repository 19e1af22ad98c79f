/*
 * Reads a font file into a FontSubsetter and exposes the face's presence and name strings. Load
 * must run before the other methods, which all read the face it creates.
 */
namespace PdfSigning2 {
// For internal use
internal class FontLoader : CloneableBase {

    public FontSubsetter Face;

    // methods
    public bool HasGlyphData() {
        return !Face.IsEmpty();
    }

    public string GetFamilyName() {
        return Face.FamilyName.GetText();
    }

    public string GetStyleName() {
        return Face.FamilyName.GetText();
    }

    public string GetFullName() {
        return Face.FullName.GetText();
    }

    public void Load(string path) {
        Face = new FontSubsetter();
        ByteStreamReader reader = ByteStreamReader.FromFile(path, "r");
        try {
            Face.LoadFromStream(reader, path);
        } finally {
            reader.Flush();
        }
    }
}
}
