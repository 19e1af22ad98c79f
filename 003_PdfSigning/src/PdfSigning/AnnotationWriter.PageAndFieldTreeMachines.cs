/*
 * Walks a PDF's page tree and form-field tree asynchronously, each walk written as an explicit
 * resumable state machine whose MoveNext advances a step variable until a terminal step and then
 * completes its builder. PageTreeWriterState gathers the nodes under RootNode and flattens them
 * when there is more than one. It passes each child whose Subtype is Widget to
 * ProcessStreamsAsync, and other children to ResolveRefAsync only when IsRootNode is set.
 * PageCollectionStateMachine resolves Pages from the root field, flattens that tree into a list,
 * and runs ProcessKidsAsync then LoadObjectAsync on each page. FieldTreeStateMachine follows Root,
 * AcroForm and Fields from the trailer, passes each field whose T title matches a requested name
 * to ProcessStreamsAsync with one running hash, and appends the finished digest to writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace PdfSigning
{
	internal partial class AnnotationWriter : DocumentBase
	{
		[StructLayout(LayoutKind.Auto)]
		private partial struct ProcessingStateHolder : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public AnnotationWriter owner;

			public PdfDocument context;

			private ConfigNode currentWidget;

			private TaskAwaiter<PdfObject> objectAwaiter;

			private int extensionLevel;

			private ConfigNode extensionsDictionary;

			private ConfigNode adbeDictionary;

			private TaskAwaiter<ConfigNode> dictionaryAwaiter;

			private TaskAwaiter voidAwaiter;

			private TaskAwaiter<string> subtypeAwaiter;

			private TaskAwaiter<int> countAwaiter;

			private TaskAwaiter<PdfArray> fieldListAwaiter;

		}

		private partial struct PageTreeWriterState : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				// StateIndex is the resume point: a negative value starts at the default case, 0
				// to 4 resume after the matching await, and -2 marks completion.
				int num = StateIndex;
				try
				{
					TaskAwaiter awaiter = default(TaskAwaiter);
					TaskAwaiter<string> awaiter2 = default(TaskAwaiter<string>);
					// Only state 2 waits on the Subtype string and every other saved state waits
					// on a plain task. The pending awaiter is moved into a local, its field is
					// reset, and StateIndex goes to -1 while running.
					if (num == 2)
					{
						awaiter2 = TypeNameAwaiter;
						TypeNameAwaiter = default(TaskAwaiter<string>);
						StateIndex = -1;
					}
					else if (num >= 0)
					{
						awaiter = VoidAwaiter;
						VoidAwaiter = default(TaskAwaiter);
						StateIndex = -1;
					}
					// step tracks the position within this call: 7 exits, and 5 is the loop head
					// that tests ChildIndex.
					int step = num;
					while (step != 7)
					{
						switch (step)
						{
						case 0:
							awaiter.GetResult();
							// With zero or one collected node, iteration starts at once. With two
							// or more, FlattenPagesAsync runs on the list first. For example,
							// three nodes pass through case 1 before the loop starts at index 0.
							if (ChildNodes.Count <= 1)
							{
								ChildIndex = 0;
								step = 5;
								break;
							}
							awaiter = AnnotationWriter.FlattenPagesAsync(ChildNodes).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								// The awaiter is saved in a field before suspending because the
								// builder resumes a copy of this struct kept on the heap, where
								// locals do not survive. Every await below repeats this pattern.
								StateIndex = 1;
								VoidAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 1;
							break;
						case 1:
							awaiter.GetResult();
							ChildIndex = 0;
							step = 5;
							break;
						case 2:
							// Subtype defaults to the empty string, so a child without one never
							// matches Widget and falls to the IsRootNode test.
							if (awaiter2.GetResult().Equals("Widget"))
							{
								awaiter = AnnotationWriter.ProcessStreamsAsync(PageList, Output, CurrentChild, VisitingObjects, WrittenObjects).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									StateIndex = 3;
									VoidAwaiter = awaiter;
									Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
								step = 3;
								break;
							}
							// A non-widget child is skipped unless IsRootNode is set, in which
							// case it goes with Output and the two object sets to ResolveRefAsync.
							if (!IsRootNode)
							{
								step = 6;
								break;
							}
							awaiter = AnnotationWriter.ResolveRefAsync(Output, CurrentChild, VisitingObjects, WrittenObjects).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								StateIndex = 4;
								VoidAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 4;
							break;
						case 3:
						case 4:
							awaiter.GetResult();
							step = 6;
							break;
						case 5:
							if (ChildIndex >= ChildNodes.Count)
							{
								step = 7;
								break;
							}
							CurrentChild = ChildNodes[ChildIndex];
							awaiter2 = CurrentChild.GetTextOrAsync("Subtype", "", false).GetAwaiter();
							if (!awaiter2.IsCompleted)
							{
								StateIndex = 2;
								TypeNameAwaiter = awaiter2;
								Builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
								return;
							}
							step = 2;
							break;
						case 6:
							// CurrentChild is cleared before advancing, so the finished child is
							// not held while the next Subtype lookup may be suspended.
							CurrentChild = null;
							ChildIndex++;
							step = 5;
							break;
						default:
							// First entry: a fresh list receives the nodes that LoadPagesAsync
							// collects under RootNode.
							ChildNodes = new List<ConfigNode>();
							awaiter = AnnotationWriter.LoadPagesAsync(RootNode, ChildNodes).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								StateIndex = 0;
								VoidAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 0;
							break;
						}
					}
				}
				catch (Exception exception)
				{
					// Any exception from an awaited step ends the machine at -2, releases the
					// child list and faults the returned task instead of throwing out of MoveNext.
					StateIndex = -2;
					ChildNodes = null;
					Builder.SetException(exception);
					return;
				}
				StateIndex = -2;
				ChildNodes = null;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct PageCollectionStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public PdfDocument2 context;

			public CryptoEngine document;

			public IList<PdfObject> fieldsOne;

			public IList<PdfObject> fieldsTwo;

			public bool includeAll;

			/// <summary>
			/// Page nodes filled by FlattenPageTreeAsync. The list is created on first entry and
			/// set to null when the machine finishes.
			/// </summary>
			private IList<ConfigNode> pages;

			private TaskAwaiter<ConfigNode> pagesAwaiter;

			private TaskAwaiter<PdfObject> pageAwaiter;

			private TaskAwaiter annotationAwaiter;

			/// <summary>
			/// Position in pages for the per-page loop.
			/// </summary>
			private int pageIndex;

			void IAsyncStateMachine.MoveNext()
			{
				int num = state;
				try
				{
					TaskAwaiter<ConfigNode> rootAwaiter = default(TaskAwaiter<ConfigNode>);
					TaskAwaiter<PdfObject> valueAwaiter = default(TaskAwaiter<PdfObject>);
					TaskAwaiter awaiter = default(TaskAwaiter);
					// Three awaiter types are in play, so the saved state picks which field to
					// restore: 0 for the root lookup, 1 for the Pages value, and 2 to 4 for plain
					// tasks.
					if (num == 0)
					{
						rootAwaiter = pagesAwaiter;
						pagesAwaiter = default(TaskAwaiter<ConfigNode>);
						state = -1;
					}
					else if (num == 1)
					{
						valueAwaiter = pageAwaiter;
						pageAwaiter = default(TaskAwaiter<PdfObject>);
						state = -1;
					}
					else if (num >= 2)
					{
						awaiter = annotationAwaiter;
						annotationAwaiter = default(TaskAwaiter);
						state = -1;
					}
					int step = num;
					while (step != 7)
					{
						switch (step)
						{
						case 0:
						{
							ConfigNode root = rootAwaiter.GetResult();
							// A missing root field ends the machine at once with nothing
							// processed.
							if (root == null)
							{
								step = 7;
								break;
							}
							valueAwaiter = root.ResolveValueAsync("Pages", true).GetAwaiter();
							if (!valueAwaiter.IsCompleted)
							{
								state = 1;
								pageAwaiter = valueAwaiter;
								builder.AwaitUnsafeOnCompleted(ref valueAwaiter, ref this);
								return;
							}
							step = 1;
							break;
						}
						case 1:
						{
							PdfObject value = valueAwaiter.GetResult();
							// A Pages value that fails the type check with code 4 is not cast to
							// ConfigNode. Flattening is skipped, and the loop at step 5 finds the
							// empty list and exits.
							if (!PdfObject.IsType(value, 4))
							{
								pageIndex = 0;
								step = 5;
								break;
							}
							awaiter = AnnotationWriter.FlattenPageTreeAsync((ConfigNode)value, pages).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 2;
								annotationAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 2;
							break;
						}
						case 2:
							awaiter.GetResult();
							pageIndex = 0;
							step = 5;
							break;
						// Each page runs in a fixed order. ProcessKidsAsync must finish before
						// LoadObjectAsync starts on the same page with includeAll and both field
						// lists, and only then does pageIndex advance.
						case 3:
							awaiter.GetResult();
							awaiter = AnnotationWriter.LoadObjectAsync(context.Document, document, pages[pageIndex], includeAll, fieldsOne, fieldsTwo).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 4;
								annotationAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 4;
							break;
						case 4:
							awaiter.GetResult();
							pageIndex++;
							step = 5;
							break;
						case 5:
							if (pageIndex >= pages.Count)
							{
								step = 7;
								break;
							}
							awaiter = AnnotationWriter.ProcessKidsAsync(document, pages[pageIndex], fieldsOne, fieldsTwo).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 3;
								annotationAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 3;
							break;
						default:
							// First entry: create the page list and ask the context for its root
							// field.
							pages = new List<ConfigNode>();
							rootAwaiter = context.GetRootFieldAsync().GetAwaiter();
							if (!rootAwaiter.IsCompleted)
							{
								state = 0;
								pagesAwaiter = rootAwaiter;
								builder.AwaitUnsafeOnCompleted(ref rootAwaiter, ref this);
								return;
							}
							step = 0;
							break;
						}
					}
				}
				catch (Exception exception)
				{
					state = -2;
					pages = null;
					builder.SetException(exception);
					return;
				}
				state = -2;
				pages = null;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct FieldTreeStateMachine : IAsyncStateMachine
		{
			public int state;

			public AsyncTaskMethodBuilder builder;

			public ByteBuffer2 writer;

			public int referenceNumber;

			public PdfDocument2 context;

			public SignatureReference fieldNames;

			public IList<PdfObject> fieldsOne;

			public IList<PdfObject> fieldsTwo;

			/// <summary>
			/// Running hash handed to ProcessStreamsAsync for each matching field. Its final digest
			/// is what gets appended to writer.
			/// </summary>
			private CryptoEngine outputBuffer;

			/// <summary>
			/// Digest algorithm name derived from referenceNumber. It is reused for the second hash
			/// built at the end.
			/// </summary>
			private string headerText;

			private TaskAwaiter<PdfObject> objectAwaiter;

			private PdfArray fieldList;

			/// <summary>
			/// Scratch buffer holding the current field's title bytes for comparison with the
			/// requested name.
			/// </summary>
			private ByteBuffer2 contentWriter;

			/// <summary>
			/// nameIndex drives the outer loop over requested names, and fieldIndex drives the
			/// inner loop over the Fields array.
			/// </summary>
			private int nameIndex;

			private int fieldIndex;

			private PdfObject currentField;

			private TaskAwaiter updateAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int num = state;
				try
				{
					TaskAwaiter<PdfObject> awaiter = default(TaskAwaiter<PdfObject>);
					TaskAwaiter awaiter2 = default(TaskAwaiter);
					// State 5 waits on ProcessStreamsAsync, while states 0 to 4 all wait on a
					// PdfObject lookup and share objectAwaiter.
					if (num == 5)
					{
						awaiter2 = updateAwaiter;
						updateAwaiter = default(TaskAwaiter);
						state = -1;
					}
					else if (num >= 0)
					{
						awaiter = objectAwaiter;
						objectAwaiter = default(TaskAwaiter<PdfObject>);
						state = -1;
					}
					int step = num;
					while (step != 10)
					{
						switch (step)
						{
						case 0:
						{
							PdfObject value = awaiter.GetResult();
							// If any lookup along Root, AcroForm and Fields fails its type check,
							// the machine ends at step 10. That path skips step 9, so writer is
							// left cleared with no digest appended.
							if (!PdfObject.IsType(value, 4))
							{
								step = 10;
								break;
							}
							awaiter = ((ConfigNode)value).ResolveValueAsync("AcroForm", true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 1;
								objectAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 1;
							break;
						}
						case 1:
						{
							PdfObject value = awaiter.GetResult();
							if (!PdfObject.IsType(value, 4))
							{
								step = 10;
								break;
							}
							awaiter = ((ConfigNode)value).ResolveValueAsync("Fields", true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 2;
								objectAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 2;
							break;
						}
						case 2:
						{
							PdfObject value = awaiter.GetResult();
							// Fields must pass the type check with code 1 before being cast to
							// PdfArray.
							if (!PdfObject.IsType(value, 1))
							{
								step = 10;
								break;
							}
							fieldList = (PdfArray)value;
							contentWriter = new ByteBuffer2();
							nameIndex = 0;
							// Names form the outer loop and fields the inner one, so matching
							// fields are processed in FieldNames order rather than array order,
							// and a field matching two requested names is processed twice. For
							// example, names A then B over fields [B, A] handle field A first,
							// then field B.
							step = 6;
							break;
						}
						case 3:
							currentField = awaiter.GetResult();
							// An item that fails the type check with code 4 is skipped without
							// reading a title.
							if (!PdfObject.IsType(currentField, 4))
							{
								step = 8;
								break;
							}
							// Clearing per field keeps an earlier title out of this comparison.
							contentWriter.Clear();
							awaiter = ((ConfigNode)currentField).FindValueAsync("T").GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 4;
								objectAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 4;
							break;
						case 4:
						{
							PdfObject title = awaiter.GetResult();
							// The title's encoded bytes are tried first, and the decoded form
							// fills the buffer only when those add nothing. A missing or
							// non-string T leaves the buffer empty, and the empty buffer is still
							// compared against the name.
							if (PdfObject.IsType(title, 14))
							{
								contentWriter.Append(((PdfString)title).GetEncodedBytes());
								if (contentWriter.GetLength() == 0)
								{
									((PdfString)title).AppendDecodedTo(contentWriter);
								}
							}
							if (!contentWriter.MatchesText(fieldNames.FieldNames[nameIndex]))
							{
								step = 8;
								break;
							}
							// A matching field is handed to ProcessStreamsAsync together with
							// outputBuffer and both field lists.
							awaiter2 = AnnotationWriter.ProcessStreamsAsync(context.Document, outputBuffer, (ConfigNode)currentField, fieldsOne, fieldsTwo).GetAwaiter();
							if (!awaiter2.IsCompleted)
							{
								state = 5;
								updateAwaiter = awaiter2;
								builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
								return;
							}
							step = 5;
							break;
						}
						case 5:
							awaiter2.GetResult();
							step = 8;
							break;
						case 6:
							if (nameIndex < fieldNames.FieldNames.Count)
							{
								fieldIndex = 0;
								step = 7;
							}
							else
							{
								step = 9;
							}
							break;
						case 7:
							// fieldList.GetCount is reread on every pass. Reaching the end moves
							// to the next requested name, and step 6 resets fieldIndex.
							if (fieldIndex >= fieldList.GetCount())
							{
								nameIndex++;
								step = 6;
								break;
							}
							awaiter = fieldList.GetItemAsync(fieldIndex, true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 3;
								objectAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 3;
							break;
						case 8:
							currentField = null;
							fieldIndex++;
							step = 7;
							break;
						case 9:
						{
							// After all names, a separate hash of SecurityProviderBase.EmptyBytes
							// is computed with the same algorithm and its digest is fed into
							// outputBuffer. On this path that contribution is included even when
							// no field matched.
							CryptoEngine emptyHash = new CryptoEngine();
							emptyHash.InitializeHash(headerText);
							emptyHash.UpdateHash(SecurityProviderBase.EmptyBytes, true);
							byte[] digest = emptyHash.FinishHash();
							outputBuffer.UpdateHashRange(digest, 0, digest.Length, true);
							writer.Append(outputBuffer.FinishHash());
							// The array and scratch buffer are dropped once the digest is written.
							fieldList = null;
							contentWriter = null;
							step = 10;
							break;
						}
						default:
							// writer is cleared first, so on success it holds either nothing or
							// the single digest from step 9.
							writer.Clear();
							outputBuffer = new CryptoEngine();
							// referenceNumber selects the digest algorithm by name through
							// PdfUtil.DigestAlgorithmName, and the same name initializes both
							// hashes.
							headerText = PdfUtil.DigestAlgorithmName(referenceNumber);
							outputBuffer.InitializeHash(headerText);
							awaiter = context.Document.Trailer.ResolveValueAsync("Root", true).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								state = 0;
								objectAwaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
							step = 0;
							break;
						}
					}
				}
				catch (Exception exception)
				{
					// A failure releases the hash engine and the algorithm name and faults the
					// task. writer may already have been cleared by then.
					state = -2;
					outputBuffer = null;
					headerText = null;
					builder.SetException(exception);
					return;
				}
				state = -2;
				outputBuffer = null;
				headerText = null;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				builder.SetStateMachine(stateMachine);
			}
		}
	}
}
