/*
 * Covers document-level work for the signer: preparing the catalog before it is written, packing
 * and unpacking permission flags, and finding TrueType font files. UpdateDocumentCatalog first
 * gathers every page's indirect resource dictionary, inherited through the Parent chain when
 * needed. If the AcroForm's DR entry points at one of those same objects, it attaches a copy
 * instead, and it then fills the catalog's Legal dictionary from documentState. Font lookup runs
 * through FontDirectories, which is filled lazily with platform defaults, and through
 * fontFilesByName, an index built on demand from font full names. GetOrLoadFont caches each loaded
 * TextShaper by the name it was asked for.
 */
namespace PdfSigning2 {
    using System.Collections.Generic;
    partial class AcroFormSigner : CloneableBase, IDigestPipeline {
        /// <summary>
        /// Runs in two passes over shared state: the page loop fills resourceRefs, and the AcroForm
        /// check then compares DR against that list. The local current is reused for the Parent
        /// walk, the catalog and the DR value.
        /// </summary>
        private void UpdateDocumentCatalog() {
            bool sharedResources = false;
            PdfObject current = null;
            System.Collections.Generic.IList<PdfReference> resourceRefs = new System.Collections.Generic.List<PdfReference>();
            for (int pageCount = ((System.Collections.Generic.ICollection<AnnotationRef>)Pages).Count, pageIndex = 0; pageIndex < pageCount; ++pageIndex) {
                PdfDictionary pageDict = Pages[pageIndex].Dictionary;
                // Only a reference result is recorded below, so a page whose Resources dictionary
                // is written inline never counts as shared with DR.
                PdfObject resources = pageDict.ResolveValue("Resources", false);
                // With no Resources on the page, the nearest ancestor that defines Resources
                // supplies them. The walk climbs through Parent and stops at the first ancestor
                // with the key, or at a value that is not a dictionary.
                if (resources == null) {
                    current = pageDict.ResolveValue("Parent", true);
                    while (current != null) {
                        if (PdfObject.IsType(current, 12)) {
                            current = ((PdfReference)current).ResolveValue(true);
                        }
                        if (!PdfObject.IsType(current, 4)) {
                            break;
                        }
                        PdfObject parentResources = ((PdfDictionary)current).GetValue("Resources");
                        if (parentResources != null) {
                            resources = parentResources;
                            break;
                        }
                        current = ((PdfDictionary)current).GetValue("Parent");
                    }
                }
                // Resources from a page and from an inherited ancestor are recorded alike, so two
                // pages can add the same reference twice. The match below only needs one hit.
                if (PdfObject.IsType(resources, 12)) {
                    ((System.Collections.Generic.ICollection<PdfReference>)resourceRefs).Add((PdfReference)resources);
                }
            }
            current = Document.Trailer.ResolveValue("Root", true);
            if (PdfObject.IsType(current, 4)) {
                PdfObject acroFormObj = ((PdfDictionary)current).ResolveValue("AcroForm", true);
                if (PdfObject.IsType(acroFormObj, 4)) {
                    PdfDictionary acroForm = (PdfDictionary)acroFormObj;
                    // DR is read without resolving it so a reference stays a reference; a direct
                    // DR dictionary never matches a page.
                    current = acroForm.ResolveValue("DR", false);
                    sharedResources = false;
                    if (PdfObject.IsType(current, 12)) {
                        PdfReference drRef = (PdfReference)current;
                        for (int refIndex = 0; refIndex < ((System.Collections.Generic.ICollection<PdfReference>)resourceRefs).Count; ++refIndex) {
                            PdfReference pageRef = resourceRefs[refIndex];
                            // Identity is object number plus generation. For example, DR at 12 0
                            // matches a page resource reference 12 0, but not 12 1.
                            if (pageRef.GetObjectNumber() == drRef.GetObjectNumber() && pageRef.GetGeneration() == drRef.GetGeneration()) {
                                sharedResources = true;
                                break;
                            }
                        }
                    }
                    // The copy is attached as a new DR element with auto-rebuild on, so the form
                    // gets its own dictionary instead of the object the pages still point to.
                    if (sharedResources) {
                        if (PdfObject.IsType(current, 12)) {
                            current = ((PdfReference)current).ResolveValue(false);
                        }
                        if (PdfObject.IsType(current, 4)) {
                            PdfDictionary original = (PdfDictionary)current;
                            PdfDictionary copy = PdfDictionary.Create(original.Document);
                            copy.CopyFrom(original);
                            copy.SetAutoRebuild(true);
                            PdfHelper.AddElementReference(acroForm, this, copy, "DR");
                        }
                    }
                }
            }
            // Only counters that are zero or more are written, so a negative value leaves its key
            // out, or keeps a value already in an existing Legal dictionary. OptionalContent is
            // written only when true, and Attestation only when its buffer is not empty.
            if (documentState.LegalAttestationEnabled) {
                PdfDictionary catalog = GetCatalog();
                if (catalog != null) {
                    // An existing Legal dictionary is reused and only the configured keys are
                    // overwritten. Otherwise a new one is created and attached to the catalog as a
                    // referenced element.
                    PdfDictionary legal = catalog.GetDictionary("Legal", false);
                    if (legal == null) {
                        legal = PdfDictionary.Create(Document);
                        legal.SetAutoRebuild(true);
                        PdfHelper.AddElementReference(catalog, this, legal, "Legal");
                    }
                    if (documentState.JavaScriptActions >= 0) {
                        legal.SetInteger("JavaScriptActions", documentState.JavaScriptActions, true);
                    }
                    if (documentState.LaunchActions >= 0) {
                        legal.SetInteger("LaunchActions", documentState.LaunchActions, true);
                    }
                    if (documentState.UriActions >= 0) {
                        legal.SetInteger("URIActions", documentState.UriActions, true);
                    }
                    if (documentState.MovieActions >= 0) {
                        legal.SetInteger("MovieActions", documentState.MovieActions, true);
                    }
                    if (documentState.SoundActions >= 0) {
                        legal.SetInteger("SoundActions", documentState.SoundActions, true);
                    }
                    if (documentState.HideAnnotationActions >= 0) {
                        legal.SetInteger("HideAnnotationActions", documentState.HideAnnotationActions, true);
                    }
                    if (documentState.GoToRemoteActions >= 0) {
                        legal.SetInteger("GoToRemoteActions", documentState.GoToRemoteActions, true);
                    }
                    if (documentState.AlternateImages >= 0) {
                        legal.SetInteger("AlternateImages", documentState.AlternateImages, true);
                    }
                    if (documentState.ExternalStreams >= 0) {
                        legal.SetInteger("ExternalStreams", documentState.ExternalStreams, true);
                    }
                    if (documentState.TrueTypeFonts >= 0) {
                        legal.SetInteger("TrueTypeFonts", documentState.TrueTypeFonts, true);
                    }
                    if (documentState.ExternalRefXobjects >= 0) {
                        legal.SetInteger("ExternalRefXobjects", documentState.ExternalRefXobjects, true);
                    }
                    if (documentState.ExternalOpiDicts >= 0) {
                        legal.SetInteger("ExternalOPIdicts", documentState.ExternalOpiDicts, true);
                    }
                    if (documentState.NonEmbeddedFonts >= 0) {
                        legal.SetInteger("NonEmbeddedFonts", documentState.NonEmbeddedFonts, true);
                    }
                    if (documentState.DevDepGsOp >= 0) {
                        legal.SetInteger("DevDepGS_OP", documentState.DevDepGsOp, true);
                    }
                    if (documentState.DevDepGsHt >= 0) {
                        legal.SetInteger("DevDepGS_HT", documentState.DevDepGsHt, true);
                    }
                    if (documentState.DevDepGsTr >= 0) {
                        legal.SetInteger("DevDepGS_TR", documentState.DevDepGsTr, true);
                    }
                    if (documentState.DevDepGsUcr >= 0) {
                        legal.SetInteger("DevDepGS_UCR", documentState.DevDepGsUcr, true);
                    }
                    if (documentState.DevDepGsBg >= 0) {
                        legal.SetInteger("DevDepGS_BG", documentState.DevDepGsBg, true);
                    }
                    if (documentState.DevDepGsFl >= 0) {
                        legal.SetInteger("DevDepGS_FL", documentState.DevDepGsFl, true);
                    }
                    if (documentState.Annotations >= 0) {
                        legal.SetInteger("Annotations", documentState.Annotations, true);
                    }
                    if (documentState.OptionalContent) {
                        legal.SetBoolean("OptionalContent", documentState.OptionalContent, true);
                    }
                    if (documentState.Attestation.GetLength() > 0) {
                        legal.SetBuffer("Attestation", documentState.Attestation, true);
                    }
                }
            }
        }
        /// <summary>
        /// Clears every permission first, so the result reflects only the bits set in flags. Bits 1
        /// through 128 map in order to Annotate, Assemble, Copy, Accessibility, FillForms,
        /// PrintHighQuality, Print and Modify. Higher bits are ignored; for example, 0x141 sets
        /// Annotate and Print only.
        /// </summary>
        public static void UnpackFlags(int flags, PermissionBits permissions) {
            permissions.ClearAll();
            if ((flags & 1) != 0) {
                permissions.Annotate = true;
            }
            if ((flags & 2) != 0) {
                permissions.Assemble = true;
            }
            if ((flags & 4) != 0) {
                permissions.Copy = true;
            }
            if ((flags & 8) != 0) {
                permissions.Accessibility = true;
            }
            if ((flags & 16) != 0) {
                permissions.FillForms = true;
            }
            if ((flags & 32) != 0) {
                permissions.PrintHighQuality = true;
            }
            if ((flags & 64) != 0) {
                permissions.Print = true;
            }
            if ((flags & 128) != 0) {
                permissions.Modify = true;
            }
        }
        /// <summary>
        /// Inverse of UnpackFlags with the same bit order. For example, Copy plus Modify gives 4 |
        /// 128 = 132, and any bit above 128 is always clear.
        /// </summary>
        public static int PackFlags(PermissionBits permissions) {
            int flags = 0;
            if (permissions.Annotate) {
                flags |= 1;
            }
            if (permissions.Assemble) {
                flags |= 2;
            }
            if (permissions.Copy) {
                flags |= 4;
            }
            if (permissions.Accessibility) {
                flags |= 8;
            }
            if (permissions.FillForms) {
                flags |= 16;
            }
            if (permissions.PrintHighQuality) {
                flags |= 32;
            }
            if (permissions.Print) {
                flags |= 64;
            }
            if (permissions.Modify) {
                flags |= 128;
            }
            return flags;
        }
        /// <summary>
        /// Does nothing without a security handler. Otherwise the dictionary is marked for rebuild
        /// with newline separators, and it is passed to the handler's read step before its filter
        /// entries are written.
        /// </summary>
        private void RegisterObject(PdfDictionary dict) {
            if (securityHandler == null) {
                return;
            }
            dict.SetAutoRebuild(true);
            dict.SetSeparatorData(PdfConstants.Newline);
            securityHandler.OnReadDictionary(dict);
            securityHandler.WriteFilterEntries(dict);
        }

        /// <summary>
        /// Resolves a font name to a file path in three stages: a direct probe of each directory
        /// for name plus .ttf, then the full-name index, then the default font. It may return an
        /// empty string when nothing is found.
        /// </summary>
        private string FindFontFile(string fontName) {
            if (FontDirectories.Count == 0) {
                AddDefaultFontDirectories(FontDirectories);
            }
            string defaultPath = "";
            string result;
            for (int dirIndex = 0; dirIndex < FontDirectories.Count; ++dirIndex) {
                if (fontName.Length > 0) {
                    // Directory and name are joined by plain concatenation, so an entry needs a
                    // trailing separator. For example, C:\Windows\Fonts\ plus Arial gives
                    // C:\Windows\Fonts\Arial.ttf. An empty name skips the probe, and only the
                    // default-font search runs.
                    System.Text.StringBuilder candidate = new System.Text.StringBuilder(FontDirectories[dirIndex] + fontName + ".ttf");
                    if (fontPathResolver != null) {
                        // The resolver edits the candidate in place, and the existence check uses
                        // whatever path it leaves there.
                        fontPathResolver.ResolveFontPath(this, fontName, candidate);
                    }
                    if (new App.CertificateStorage.TempFile(candidate.ToString()).Exists()) {
                        return candidate.ToString();
                    }
                }
                // Remembers only the first directory that holds the default font. It is used only
                // if the index has no entry for the requested name.
                if (defaultPath.Length == 0 && new App.CertificateStorage.TempFile(FontDirectories[dirIndex] + DefaultFont + ".ttf").Exists()) {
                    defaultPath = FontDirectories[dirIndex] + DefaultFont + ".ttf";
                }
            }
            if (fontFilesByName.Count == 0) {
                IndexFontFiles(fontFilesByName);
            }
            result = "";
            try {
                // A missing key makes the dictionary indexer throw. The catch leaves result empty,
                // which the check below treats as not found.
                result = fontFilesByName[fontName];
            }
            catch (System.Exception) {
            }
            if (result == null || result.Length == 0) {
                if (defaultPath.Length > 0) {
                    return defaultPath;
                }
                // Reached only when no directory held the default file by its plain name. The
                // index is then tried by the default font's full name, and result stays empty if
                // that fails too.
                try {
                    result = fontFilesByName[DefaultFont];
                }
                catch (System.Exception) {
                }
            }
            return result;
        }
        public TextShaper GetOrLoadFont(string fontName) {
            // Names are added to ExtraNames with their shaper once the load succeeds, so
            // ExtraNames and ExtraRecords stay aligned by index when a load fails.
            int index = ExtraNames.IndexOf(fontName);
            if (index >= 0) {
                return ExtraRecords[index];
            }
            // The loader joins ExtraItems before the path is found or loaded. A missing file
            // (error 895) or a failing Load still leaves it there, while no name or shaper is
            // added.
            FontLoader loader = new FontLoader();
            ExtraItems.Add(loader);
            string path = FindFontFile(fontName);
            if (path == null || path.Length == 0) {
                throw new EngineException(895, "Font file not found for " + fontName);
            }
            loader.Load(path);
            TextShaper shaper = new TextShaper(loader);
            ExtraNames.Add(fontName);
            ExtraRecords.Add(shaper);
            return shaper;
        }
        /// <summary>
        /// Rebuilds the shared dataBuffer from scratch, placing a newline between entries and none
        /// at the end. Two directories A and B give A, newline, B. Calling it also fills the
        /// default directories if the list is empty.
        /// </summary>
        public string BuildSearchPath() {
            if (FontDirectories.Count == 0) {
                AddDefaultFontDirectories(FontDirectories);
            }
            dataBuffer.Clear();
            for (int dirIndex = 0; dirIndex < FontDirectories.Count; ++dirIndex) {
                if (dirIndex > 0) {
                    dataBuffer.AppendBytes(PdfConstants.Newline);
                }
                dataBuffer.Append(FontDirectories[dirIndex]);
            }
            return dataBuffer.ToText();
        }
        /// <summary>
        /// Always clears the font index so the next lookup reindexes. A blank or whitespace-only
        /// string empties the directory list. Otherwise the lines are appended to the existing
        /// entries rather than replacing them, and empty lines are skipped: a CR LF CR LF b adds a
        /// and b.
        /// </summary>
        public void SetFontDirectoryList(string directories) {
            fontFilesByName.Clear();
            if (directories.Trim().Length == 0) {
                FontDirectories.Clear();
                return;
            }
            LineReader reader = new LineReader();
            reader.SetTextAndDelimiters(directories, "\r\n");
            reader.SetSkipEmptyTokens(true);
            while (reader.HasMoreTokens()) {
                FontDirectories.Add(reader.NextToken());
            }
        }
        /// <summary>
        /// Returns the text after the last dot without the dot: Arial.TTF gives TTF, and a name
        /// with no dot gives an empty string.
        /// </summary>
        private string GetExtension(App.CertificateStorage.TempFile file) {
            string name = file.GetName();
            int dotIndex = name.LastIndexOf(".", System.StringComparison.Ordinal);
            if (dotIndex == -1) {
                return "";
            }
            return StringHelper.Substring(name, dotIndex + 1);
        }
        /// <summary>
        /// Scans only the top level of each existing directory, and compares the ttf extension
        /// without regard to case. Each file is keyed by the full name its font data reports. A
        /// file that fails to load is skipped, and so is a full name already indexed, because Add
        /// throws on a duplicate key; the first file found for a name therefore wins.
        /// </summary>
        private void IndexFontFiles(System.Collections.Generic.Dictionary<string, string> fontFiles) {
            fontFiles.Clear();
            if (FontDirectories.Count == 0) {
                AddDefaultFontDirectories(FontDirectories);
            }
            for (int dirIndex = 0; dirIndex < FontDirectories.Count; ++dirIndex) {
                App.CertificateStorage.TempFile directory = new App.CertificateStorage.TempFile(FontDirectories[dirIndex]);
                if (directory.Exists()) {
                    App.CertificateStorage.TempFile[] files = directory.ListFiles();
                    if (files != null) {
                        for (int fileIndex = 0; fileIndex < files.Length; ++fileIndex) {
                            if (files[fileIndex].IsFile() && StringHelper.EqualsIgnoreCase(GetExtension(files[fileIndex]), "ttf")) {
                                FontLoader loader = new FontLoader();
                                try {
                                    loader.Load(files[fileIndex].GetPath());
                                    fontFiles.Add(loader.GetFullName(), files[fileIndex].GetPath());
                                }
                                catch (System.Exception) {
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Appends to the given list and never clears it. On a supported environment it adds the
        /// system Fonts folder and a per-user Fonts folder, each only when its base path is
        /// non-empty. Otherwise it adds three fixed Library paths, then the dir entries of two
        /// fontconfig files, in that order.
        /// </summary>
        public static void AddDefaultFontDirectories(System.Collections.Generic.List<string> directories) {
            if (PdfHelper.IsEnvironmentSupported()) {
                string windowsDir = PdfHelper.GetWindowsDirectory();
                if (windowsDir != null && windowsDir.Length > 0) {
                    directories.Add(windowsDir + "\\Fonts\\");
                }
                string systemFolder = PdfHelper.GetSystemFolder();
                if (systemFolder != null && systemFolder.Length > 0) {
                    directories.Add(System.IO.Path.Combine(systemFolder, "AppData\\Local\\Microsoft\\Windows\\Fonts\\"));
                }
            }
            else {
                directories.Add("/System/Library/Fonts/");
                directories.Add("/Library/Fonts/");
                directories.Add("~/Library/Fonts/");
                ParseFontConfigDirs("/etc/fonts/fonts.conf", directories);
                ParseFontConfigDirs("/usr/local/etc/fonts/fonts.conf", directories);
            }
        }
        /// <summary>
        /// Skips a path that fails the file-name check. Otherwise it parses the file as a DOM and
        /// adds the text of each dir child of the fontconfig root in document order.
        /// </summary>
        public static void ParseFontConfigDirs(string configPath, System.Collections.Generic.IList<string> directories) {
            if (!PdfHelper.IsValidFileName(configPath)) {
                return;
            }
            XmlTextParser parser = new XmlTextParser(new object(), new object());
            parser.SetBuildDom(true);
            parser.ParseFile(configPath);
            int dirIndex = 1;
            if (parser.SelectNode("/fontconfig")) {
                // Indexes start at 1. After the first match the selection sits on that dir node,
                // so later paths step up with ../ to reach dir[2], dir[3] and so on. The loop
                // stops at the first index with no match.
                string nodePath = "dir[" + dirIndex.ToString() + "]";
                while (parser.SelectNode(nodePath)) {
                    ((System.Collections.Generic.ICollection<string>)directories).Add(parser.GetText());
                    ++dirIndex;
                    nodePath = "../dir[" + dirIndex.ToString() + "]";
                }
            }
        }
        public virtual void Reset2() {
        }
        /// <summary>
        /// The argument is not used; the result depends only on isDirty.
        /// </summary>
        private bool IsActive(int value) {
            return !isDirty;
        }
        public void Close() {
        }
        /// <summary>
        /// ResolveFontPath receives the sender and font name, and may rewrite the path builder in
        /// place. FindFontFile then probes whatever path the builder holds afterwards.
        /// </summary>
        public interface IFontPathResolver {
            void ResolveFontPath(object sender, string fontName, System.Text.StringBuilder path);
        }
    }
}
