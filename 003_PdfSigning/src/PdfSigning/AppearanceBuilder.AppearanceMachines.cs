/*
 * Builds two small PDF form objects on demand and removes one widget dictionary from a page's
 * annotation list, each written as a hand-rolled IAsyncStateMachine struct. AppearanceStateMachine
 * and AnnotationFormStateMachine run the same thirteen numbered steps. The first caches its
 * finished Tile in the owner's selectedRecord and the second in pendingRecord, so a later call
 * finds the field already set and returns it without rebuilding. AnnotationScanStateMachine
 * fetches the source's dictionary, finds the page's Annots array and deletes the first entry that
 * is the same object, then flushes the array. Every machine stores State and the pending awaiter
 * before suspending, and sets State to -2 once its Builder is completed.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class AppearanceBuilder : PdfPageEditor
	{
		[StructLayout(LayoutKind.Auto)]
		private partial struct CompletionStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public AppearanceBuilder Owner;

			public int Index;

			private TaskAwaiter awaiter;
		}

		private partial struct AppearanceStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Steps run from 0 to 12; step 12 falls to the default branch in BeginStep, which
			/// creates and resolves the Tile.
			/// </summary>
			private const int LastStep = 12;

			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				AppearanceBuilder owner = this.Owner;
				Tile result;
				try
				{
					// A State between 0 and LastStep means the machine was suspended after that
					// step; any other value is a fresh start.
					bool resuming = num >= 0 && num <= LastStep;
					if (!resuming && owner.Target == null)
					{
						result = null;
					}
					else
					{
						// On a fresh start with selectedRecord already set, nothing is built and
						// the cached Tile is returned.
						if (resuming || owner.selectedRecord == null)
						{
							int step = 0;
							if (resuming)
							{
								// Resuming after step N: the stored awaiter is cleared and
								// GetResult rethrows any failure of that step into the catch, then
								// work continues at N + 1. Example: suspended in step 3, it
								// resumes at step 4.
								TaskAwaiter resumed = this.PendingAwaiter;
								this.PendingAwaiter = default(TaskAwaiter);
								this.State = -1;
								resumed.GetResult();
								step = num + 1;
							}
							for (; step <= LastStep; step++)
							{
								// Steps that finish synchronously keep running in this loop; the
								// first incomplete one saves its number and awaiter and returns
								// until the builder calls MoveNext again.
								TaskAwaiter taskAwaiter = this.BeginStep(step, owner).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									this.State = step;
									this.PendingAwaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, AppearanceBuilder.AppearanceStateMachine>(ref taskAwaiter, ref this);
									return;
								}
								taskAwaiter.GetResult();
							}
							// The temporary objects are released once the Tile exists, so the
							// struct does not keep them alive.
							this.ContentWriter = null;
							this.CheckDict = null;
							this.FontRef = null;
							this.FormRef = null;
							this.AppearanceDict = null;
						}
						// Holds the Tile assigned in the default step, or the one cached by an
						// earlier call.
						result = owner.selectedRecord;
					}
				}
				catch (Exception exception)
				{
					// A failure in any step ends the machine and faults the returned task.
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult(result);
			}

			/// <summary>
			/// Starts one step and returns its task. Later steps use objects made in earlier ones:
			/// step 4 uses FormRef from step 2, steps 6 and 7 use FontRef and AppearanceDict, and
			/// step 11 needs every CheckDict entry in place before it is attached to ContentWriter.
			/// </summary>
			private Task BeginStep(int step, AppearanceBuilder owner)
			{
				switch (step)
				{
					case 0:
						this.ContentWriter = PdfStream2.CreateFor(owner.Target.Document);
						// For an incremental save the stream gets the line-feed bytes as a prefix.
						if (owner.Incremental)
						{
							this.ContentWriter.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
						}
						this.CheckDict = ConfigNode.Create(owner.Target.Document);
						this.FontRef = PdfArray.Create(owner.Target.Document);
						return this.FontRef.AddValueAsync("FlateDecode");
					case 1:
						return this.FontRef.FlushAsync(true);
					case 2:
						this.FormRef = PdfArray.Create(owner.Target.Document);
						return this.FormRef.AddValueAsync("PDF");
					case 3:
						return this.FormRef.FlushAsync(true);
					case 4:
						this.AppearanceDict = ConfigNode.Create(owner.Target.Document);
						return this.AppearanceDict.AddEntryAsync("ProcSet", this.FormRef);
					case 5:
						return this.AppearanceDict.SetEnabledAsync(true);
					case 6:
						return this.CheckDict.AddEntryAsync("Filter", this.FontRef);
					case 7:
						return this.CheckDict.AddEntryAsync("Resources", this.AppearanceDict);
					case 8:
						// The bounding box is written with these fixed numbers as they stand.
						return this.CheckDict.SetDoubleQuadAsync("BBox", 0.0, 0.0, 10.73178, 11.21959, true);
					case 9:
						return this.CheckDict.SetTextAsync("Subtype", "Form", true);
					case 10:
						return this.CheckDict.SetEnabledAsync(true);
					case 11:
						// The dictionary is attached before the data is set.
						this.ContentWriter.SetDictionary(this.CheckDict);
						// A fixed hex literal is decoded to raw bytes and stored as the stream
						// data without change; step 6 lists FlateDecode as its filter.
						byte[] bytes = StringUtil.HexDecode("48899C9041AEC3200C44AFE20B0C025C209CE0AFBF7A04A476D545D545AF5F14C50E06A98B2A0B4F323C339340777A5220DF9F40C9714EB58FECEB46ED211F3CA98CAE66CE32D43F442358071683024DB51058CE40B74ED6440E4B6FF4DF7BBCBBFEFBD6EBE236E975C8E8F256920CF50FB1F71A1D580C0A34D542603903DD3A5913392C7DF55EDE251FF75EDE155F820CD8D7A52C9F655952074E4186FA3C941D1D580C7CE6BAEEB94A8AF5876018928996ABB15C063EFF9AB126D2A6FB08300092239086");
						return this.ContentWriter.SetStreamDataAsync(bytes);
					default:
						// The Tile is stored on the owner before it is resolved against the target
						// and the content stream.
						owner.selectedRecord = Tile.CreateTile(owner.Target.Document);
						return PdfUtil.ResolveObjectAsync(owner.Target, this.ContentWriter, owner.selectedRecord);
				}
			}

			/// <summary>
			/// Passes the boxed machine to the builder so later resumptions run on the same copy.
			/// </summary>
			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct AnnotationFormStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Same thirteen-step plan as AppearanceStateMachine, with the owner's pendingRecord as
			/// the cache.
			/// </summary>
			private const int LastStep = 12;

			public int State;

			public AsyncTaskMethodBuilder<Tile> Builder;

			public AppearanceBuilder Owner;

			private TaskAwaiter awaiter;

			private PdfStream2 contentWriter;

			private ConfigNode resourcesDict;

			private PdfArray filterStream;

			private PdfArray pdfStream;

			private ConfigNode procSetDict;

			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				AppearanceBuilder owner = this.Owner;
				Tile result;
				try
				{
					bool resuming = num >= 0 && num <= LastStep;
					if (!resuming && owner.Target == null)
					{
						result = null;
					}
					else
					{
						// If pendingRecord is already set on a fresh start, the existing Tile is
						// returned without building a new one.
						if (resuming || owner.pendingRecord == null)
						{
							int step = 0;
							if (resuming)
							{
								TaskAwaiter resumed = this.awaiter;
								this.awaiter = default(TaskAwaiter);
								this.State = -1;
								resumed.GetResult();
								step = num + 1;
							}
							for (; step <= LastStep; step++)
							{
								TaskAwaiter taskAwaiter = this.BeginStep(step, owner).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									this.State = step;
									this.awaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, AppearanceBuilder.AnnotationFormStateMachine>(ref taskAwaiter, ref this);
									return;
								}
								taskAwaiter.GetResult();
							}
							this.contentWriter = null;
							this.resourcesDict = null;
							this.filterStream = null;
							this.pdfStream = null;
							this.procSetDict = null;
						}
						result = owner.pendingRecord;
					}
				}
				catch (Exception exception)
				{
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult(result);
			}

			private Task BeginStep(int step, AppearanceBuilder owner)
			{
				switch (step)
				{
					case 0:
						this.contentWriter = PdfStream2.CreateFor(owner.Target.Document);
						if (owner.Incremental)
						{
							this.contentWriter.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
						}
						this.resourcesDict = ConfigNode.Create(owner.Target.Document);
						this.filterStream = PdfArray.Create(owner.Target.Document);
						return this.filterStream.AddValueAsync("FlateDecode");
					case 1:
						return this.filterStream.FlushAsync(true);
					case 2:
						this.pdfStream = PdfArray.Create(owner.Target.Document);
						return this.pdfStream.AddValueAsync("PDF");
					case 3:
						return this.pdfStream.FlushAsync(true);
					case 4:
						this.procSetDict = ConfigNode.Create(owner.Target.Document);
						return this.procSetDict.AddEntryAsync("ProcSet", this.pdfStream);
					case 5:
						return this.procSetDict.SetEnabledAsync(true);
					case 6:
						return this.resourcesDict.AddEntryAsync("Filter", this.filterStream);
					case 7:
						return this.resourcesDict.AddEntryAsync("Resources", this.procSetDict);
					case 8:
						return this.resourcesDict.SetDoubleQuadAsync("BBox", 0.0, 0.0, 10.73178, 11.21959, true);
					case 9:
						return this.resourcesDict.SetTextAsync("Subtype", "Form", true);
					case 10:
						return this.resourcesDict.SetEnabledAsync(true);
					case 11:
						this.contentWriter.SetDictionary(this.resourcesDict);
						// Same construction as the other machine, but with a different fixed hex
						// literal as the stream data.
						byte[] bytes = StringUtil.HexDecode("48899C524B0E42210CBC4A2F30848FC0E304AE8D4720D1950BE3C2EBCB7BBEF615485C18161D984E992138BAD3931CD9B61C4513522CAD245B16AA0F3EB024D09B9242E222FC0E2AA167D0CB20822A9815987A2053076A50AAA137BAB41CEF86CFBF729DCCC2B976E84D5A72E422FC0EB65C9A412F8308AA605660EA814C1DA841A986BE5A2E6BA2F55B2E6BB2CD8E0BFAED14361C6103BB76213A2EC207155633E8650887AFEBE62B475FFE3006E58C315F8DE93284E3D53A6A508EEE7EFF70D79EDA7F2D3034C597C845F81DD4359566D0CB64BB76720B73530F64EA400D4A3574FDE11F0106003841BA06");
						return this.contentWriter.SetStreamDataAsync(bytes);
					default:
						owner.pendingRecord = Tile.CreateTile(owner.Target.Document);
						// The new Tile is placed in pendingRecord and resolved with the content
						// stream, so the next call returns it at once.
						return PdfUtil.ResolveObjectAsync(owner.Target, this.contentWriter, owner.pendingRecord);
				}
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct AnnotationScanStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// The phase that checks whether the loop has reached the end of Annots, then fetches
			/// the item at the current index.
			/// </summary>
			private const int ScanNext = 8;

			/// <summary>
			/// The phase that clears annots and ends the loop.
			/// </summary>
			private const int Finish = 9;

			public int State;

			public AsyncTaskMethodBuilder Builder;

			public int PageIndex;

			public CommentScanner Source;

			private CommentScanner activeSource;

			private TaskAwaiter<ConfigNode> catalogAwaiter;

			private TaskAwaiter<Tile> formAwaiter;

			private PdfArray annots;

			private TaskAwaiter<PdfObject> itemAwaiter;

			private TaskAwaiter<PdfArray> annotsAwaiter;

			private int index;

			private object lastItem;

			private TaskAwaiter voidAwaiter;

			/// <summary>
			/// Moves through numbered phases. Each suspension stores its State and awaiter, and
			/// resuming restarts the while loop at the phase that reads that awaiter.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				try
				{
					TaskAwaiter<ConfigNode> dictionaryAwaiter = default(TaskAwaiter<ConfigNode>);
					TaskAwaiter<Tile> tileAwaiter = default(TaskAwaiter<Tile>);
					TaskAwaiter<PdfObject> objectAwaiter = default(TaskAwaiter<PdfObject>);
					TaskAwaiter<PdfArray> arrayAwaiter = default(TaskAwaiter<PdfArray>);
					TaskAwaiter taskAwaiter = default(TaskAwaiter);
					int phase = num;
					// States 0 and 5 share catalogAwaiter, 2 and 4 share itemAwaiter, and 6 and 7
					// share voidAwaiter, so the same phase case reads the result no matter which
					// step suspended.
					switch (num)
					{
						case 0:
						case 5:
							dictionaryAwaiter = this.catalogAwaiter;
							this.catalogAwaiter = default(TaskAwaiter<ConfigNode>);
							this.State = -1;
							break;
						case 1:
							tileAwaiter = this.formAwaiter;
							this.formAwaiter = default(TaskAwaiter<Tile>);
							this.State = -1;
							break;
						case 2:
						case 4:
							objectAwaiter = this.itemAwaiter;
							this.itemAwaiter = default(TaskAwaiter<PdfObject>);
							this.State = -1;
							break;
						case 3:
							arrayAwaiter = this.annotsAwaiter;
							this.annotsAwaiter = default(TaskAwaiter<PdfArray>);
							this.State = -1;
							break;
						case 6:
						case 7:
							taskAwaiter = this.voidAwaiter;
							this.voidAwaiter = default(TaskAwaiter);
							this.State = -1;
							break;
						// A fresh start: the source is copied to activeSource and its dictionary
						// is requested first.
						default:
							this.activeSource = this.Source;
							dictionaryAwaiter = this.Source.GetDictionaryAsync().GetAwaiter();
							if (!dictionaryAwaiter.IsCompleted)
							{
								this.State = 0;
								this.catalogAwaiter = dictionaryAwaiter;
								this.Builder.AwaitUnsafeOnCompleted(ref dictionaryAwaiter, ref this);
								return;
							}
							phase = 0;
							break;
					}
					while (phase >= 0)
					{
						switch (phase)
						{
							case 0:
							{
								ConfigNode dictionary = dictionaryAwaiter.GetResult();
								// Looks up the widget Tile for PageIndex using the dictionary's
								// source.
								tileAwaiter = this.activeSource.GetWidgetAsync(dictionary.GetSource(), this.PageIndex, false).GetAwaiter();
								if (!tileAwaiter.IsCompleted)
								{
									this.State = 1;
									this.formAwaiter = tileAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref tileAwaiter, ref this);
									return;
								}
								phase = 1;
								break;
							}
							case 1:
							{
								Tile tile = tileAwaiter.GetResult();
								this.activeSource = null;
								// With no widget for the page the machine ends and the annotation
								// list is left untouched.
								if (tile == null)
								{
									phase = -1;
									break;
								}
								objectAwaiter = tile.GetTerminalAsync().GetAwaiter();
								if (!objectAwaiter.IsCompleted)
								{
									this.State = 2;
									this.itemAwaiter = objectAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref objectAwaiter, ref this);
									return;
								}
								phase = 2;
								break;
							}
							case 2:
								// The terminal object is cast to ConfigNode without a check before
								// its Annots array is read.
								arrayAwaiter = ((ConfigNode)objectAwaiter.GetResult()).GetQuadAsync("Annots", false).GetAwaiter();
								if (!arrayAwaiter.IsCompleted)
								{
									this.State = 3;
									this.annotsAwaiter = arrayAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref arrayAwaiter, ref this);
									return;
								}
								phase = 3;
								break;
							case 3:
								this.annots = arrayAwaiter.GetResult();
								// A page without an Annots array goes straight to Finish.
								if (this.annots == null)
								{
									phase = Finish;
									break;
								}
								this.index = 0;
								phase = ScanNext;
								break;
							case ScanNext:
								// Count is read again on every pass.
								if (this.index >= this.annots.Count2())
								{
									phase = Finish;
									break;
								}
								objectAwaiter = this.annots.GetItemAsync(this.index, true).GetAwaiter();
								if (!objectAwaiter.IsCompleted)
								{
									this.State = 4;
									this.itemAwaiter = objectAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref objectAwaiter, ref this);
									return;
								}
								phase = 4;
								break;
							case 4:
								this.lastItem = objectAwaiter.GetResult();
								// The source dictionary is fetched again for each item and then
								// compared by reference.
								dictionaryAwaiter = this.Source.GetDictionaryAsync().GetAwaiter();
								if (!dictionaryAwaiter.IsCompleted)
								{
									this.State = 5;
									this.catalogAwaiter = dictionaryAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref dictionaryAwaiter, ref this);
									return;
								}
								phase = 5;
								break;
							case 5:
							{
								ConfigNode dictionary = dictionaryAwaiter.GetResult();
								// Only the same object counts as a match; an equal copy is
								// skipped. Example: with three items and a match at index 1, index
								// 0 is skipped, index 1 is removed, and the scan stops before
								// index 2.
								if (!object.ReferenceEquals(this.lastItem, dictionary))
								{
									this.index++;
									phase = ScanNext;
									break;
								}
								this.lastItem = null;
								// The matching entry is removed at its current index, so only the
								// first match is deleted.
								taskAwaiter = this.annots.RemoveAtAsync(this.index).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									this.State = 6;
									this.voidAwaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
									return;
								}
								phase = 6;
								break;
							}
							case 6:
								taskAwaiter.GetResult();
								// The changed array is flushed after the removal completes.
								taskAwaiter = this.annots.FlushAsync(true).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									this.State = 7;
									this.voidAwaiter = taskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
									return;
								}
								phase = 7;
								break;
							case 7:
							{
								taskAwaiter.GetResult();
								PdfObject parentObject = this.annots.parent;
								// If the array's parent passes the type-8 check, it is cast to
								// PdfStream4 and marked in use.
								if (PdfObject.IsType(parentObject, 8))
								{
									((PdfStream4)parentObject).MarkInUse();
								}
								phase = Finish;
								break;
							}
							// Finish and any other phase clear annots and leave the loop with the
							// task completing normally.
							default:
								this.annots = null;
								phase = -1;
								break;
						}
					}
				}
				catch (Exception exception)
				{
					this.State = -2;
					this.Builder.SetException(exception);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}
	}
}
