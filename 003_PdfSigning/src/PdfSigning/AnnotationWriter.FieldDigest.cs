/*
 * Hashes selected entries of the node `root` into a separate digest, then appends that digest to
 * the caller's running hash. Entries are resolved from `root` in a fixed order and each is written
 * into the local engine through `EncryptAllAsync`. Some absent entries are skipped, while others
 * are replaced by a null or zero object.
 */
namespace PdfSigning {
	internal partial class AnnotationWriter : DocumentBase {
		private static async global::System.Threading.Tasks.Task ComputeFieldDigestAsync(CryptoEngine output, ConfigNode root, global::System.Collections.Generic.IList<PdfObject> objects, global::System.Collections.Generic.IList<PdfObject> extraObjects, PdfDocument context) {
			CryptoEngine buffer = new CryptoEngine();
			// The local engine uses the same algorithm as `output`, so the nested digest matches
			// the outer hash's algorithm.
			buffer.InitializeHash(PdfUtil.DigestAlgorithmName(output.GetAlgorithmId()));

			PdfObject current = await AnnotationWriter.ResolveObjectAsync(root, "T");
			// `T` contributes only when the type check passes. Otherwise it is skipped, not
			// replaced.
			if (PdfObject.IsType(current, 14)) {
				await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);
			}

			current = await AnnotationWriter.ResolveObjectAsync(root, "FT");
			if (PdfObject.IsType(current, 9)) {
				await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);
			}

			current = await AnnotationWriter.ResolveObjectAsync(root, "DV");
			// An absent `DV` still adds a null object, so it always takes its place in the
			// sequence.
			if (current == null) {
				current = PdfNull.Read(context);
			}
			await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);

			// The value block runs only when `root` has no `Lock` entry. `V` is preferred over
			// `AS`, and a type-12 value is resolved to its terminal first.
			current = await root.FindValueAsync("Lock");
			if (current == null) {
				current = await AnnotationWriter.ResolveObjectAsync(root, "V");
				if (PdfObject.IsType(current, 12)) {
					current = await ((Tile) current).ResolveTerminalAsync(true);
				}

				if (current == null) {
					current = await AnnotationWriter.ResolveObjectAsync(root, "AS");
					if (PdfObject.IsType(current, 12)) {
						current = await ((Tile) current).ResolveTerminalAsync(true);
					}
				}

				if (current == null) {
					current = PdfNull.Read(context);
				}

				ConfigNode node = await root.GetNodeAsync("V", false);
				// The value is hashed only when the `V` node's `P` integer equals 1. If `P` is
				// absent, the default is 2, so nothing is hashed.
				if (node != null && await node.GetIntAsync("P", 2, false) == 1) {
					await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);
				}
			}

			current = await AnnotationWriter.ResolveObjectAsync(root, "A");
			if (PdfObject.IsType(current, 12)) {
				current = await ((Tile) current).GetTerminalAsync();
			}

			if (PdfObject.IsType(current, 4)) {
				await AnnotationWriter.ApplyPageOrderAsync(buffer, (ConfigNode) current, objects, extraObjects);
			}

			current = await AnnotationWriter.ResolveObjectAsync(root, "Ff");
			if (!PdfObject.IsType(current, 11)) {
				NumericField field = NumericField.Create(context);
				await field.SetIntAsync(0);
				current = field;
			} else {
				NumericField masked = NumericField.Create(context);
				// The mask clears bit 0, so an `Ff` of 7 becomes 6.
				await masked.SetIntAsync(unchecked((int) (((NumericField) current).AsInt() & 4294967294L)));
				current = masked;
			}
			await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);

			current = await root.FindValueAsync("F");
			if (!PdfObject.IsType(current, 11)) {
				current = NumericField.Create(context);
				await ((NumericField) current).SetIntAsync(0);
			} else {
				NumericField masked = NumericField.Create(context);
				// Only the low seven bits of `F` are kept, so 200 becomes 72.
				await masked.SetIntAsync(((NumericField) current).AsInt() & 127);
				current = masked;
			}
			await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);

			current = await root.ResolveValueAsync("Lock", true);
			if (PdfObject.IsType(current, 4)) {
				await AnnotationWriter.EncryptAllAsync(buffer, current, objects, extraObjects, false);
			}

			buffer.UpdateHash(SecurityProviderBase.EmptyBytes, true);

			byte[] digest = buffer.FinishHash();
			// The finished digest is appended to `output`'s hash rather than returned.
			output.UpdateHashRange(digest, 0, digest.Length, false);
		}
	}
}
