/*
 * Keeps an ordered list of child objects and, when automatic writing is on, turns that list into
 * bracketed array bytes that it stores through the base stream's SetData. Each change to the list
 * (adding, inserting, replacing, removing or clearing) first updates the child's parent link and
 * then calls PrepareWrite or PrepareAsync. Both rebuild the whole byte form, but only while
 * autoWrite is true. Most sync members have an async twin that follows the same steps and awaits
 * the async versions of the helpers.
 */
using System;
using System.Collections.Generic;
namespace PdfSigning
{
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
#nullable disable
/// <summary>
/// Its items list is the source of truth, and the encoded bytes held by the base stream are derived
/// from it whenever it is rebuilt.
/// </summary>
internal class PdfArray : PdfStream3
{
  /// <summary>
  /// Gates every rebuild, so changes made while this is false leave the stored bytes as they were
  /// until writing is switched back on.
  /// </summary>
  protected internal bool autoWrite;

  /// <summary>
  /// Registers the new array with the document as an indirect object and returns the registered
  /// object cast back to PdfArray.
  /// </summary>
  public static PdfArray Create(PdfDocument document) => (PdfArray) document.AddIndirectObject(new PdfArray(document));

  /// <summary>
  /// Children in output order; the write and string methods walk this list by index.
  /// </summary>
  private System.Collections.Generic.List<PdfObject> items = new System.Collections.Generic.List<PdfObject>();

  /// <summary>
  /// Starts with empty encoded data, an empty separator prefix and writing off, so the mutators do
  /// no serialization until autoWrite is enabled.
  /// </summary>
  public PdfArray(PdfDocument document)
    : base(document, 1)
  {
    this.encodedData = SecurityProviderBase.EmptyBytes;
    this.prefix = SecurityProviderBase.EmptyBytes;
    this.autoWrite = false;
  }

  /// <summary>
  /// Shares the other array's item objects rather than cloning them, and leaves their parent fields
  /// unchanged. It takes a fresh copy of StreamData. It does not rebuild the bytes itself.
  /// </summary>
  public void CopyFrom(PdfArray other)
  {
    other.CopyTo(this);
    this.autoWrite = other.autoWrite;
    this.StreamData = StringUtil.CopyBytes(other.StreamData, 0, other.StreamData.Length);
    this.items.Clear();
    for (int index = 0; index < other.items.Count; ++index)
      this.items.Add(other.items[index]);
  }

  /// <summary>
  /// Turning writing on rebuilds right away, so the bytes catch up with any edits made while it was
  /// off.
  /// </summary>
  public void SetAutoWrite(bool enabled)
  {
    this.autoWrite = enabled;
    if (!enabled)
      return;
    this.PrepareWrite();
  }

  /// <summary>
  /// Async form of SetAutoWrite.
  /// </summary>
  public async System.Threading.Tasks.Task FlushAsync(bool enabled)
  {
    this.autoWrite = enabled;
    if (enabled)
      await this.PrepareAsync();
  }

  public bool GetAutoWrite() => this.autoWrite;

  /// <summary>
  /// Takes a string object from the source, sets its format, encodes the data into it and appends
  /// it, which may trigger a rebuild.
  /// </summary>
  public virtual void AddString(byte[] data, int format)
  {
    PdfString text = PdfString.Read(this.source);
    text.SetFormat(format);
    text.WriteEncoded(data);
    this.Add(text);
  }

  public virtual async System.Threading.Tasks.Task AddStringAsync(byte[] data, int format)
  {
    PdfString text = PdfString.Read(this.source);
    text.SetFormat(format);
    await text.WriteEncodedAsync(data);
    await this.AddAsync(text);
  }

  /// <summary>
  /// Sets the parent after adding so the child links back to this array, then rebuilds if writing
  /// is on.
  /// </summary>
  public virtual void Add(PdfObject item)
  {
    this.items.Add(item);
    item.parent = this;
    this.PrepareWrite();
  }

  public virtual async System.Threading.Tasks.Task AddAsync(PdfObject item)
  {
    this.items.Add(item);
    item.parent = this;
    await this.PrepareAsync();
  }

  public virtual void Insert(PdfObject item, int index)
  {
    this.items.Insert(index, item);
    item.parent = this;
    this.PrepareWrite();
  }

  public virtual async System.Threading.Tasks.Task InsertAsync(PdfObject item, int index)
  {
    this.items.Insert(index, item);
    item.parent = this;
    await this.PrepareAsync();
  }

  /// <summary>
  /// An out-of-range index throws from the list indexer before anything changes.
  /// </summary>
  public void RemoveAt(int index)
  {
    this.items[index].parent = null;
    this.items.RemoveAt(index);
    this.PrepareWrite();
  }

  public async System.Threading.Tasks.Task RemoveAtAsync(int index)
  {
    this.items[index].parent = null;
    this.items.RemoveAt(index);
    await this.PrepareAsync();
  }

  /// <summary>
  /// If the item is not in the list, it is still detached and a rebuild still runs.
  /// </summary>
  public virtual void Remove(PdfObject item)
  {
    this.items.Remove(item);
    item.parent = null;
    this.PrepareWrite();
  }

  public virtual async System.Threading.Tasks.Task RemoveAsync(PdfObject item)
  {
    this.items.Remove(item);
    item.parent = null;
    await this.PrepareAsync();
  }

  /// <summary>
  /// Returns null instead of throwing for any index outside 0..Count-1.
  /// </summary>
  public virtual PdfObject GetItem(int index)
  {
    return index < 0 || index >= this.items.Count ? null : this.items[index];
  }

  /// <summary>
  /// With resolve set, an item of type 12 is cast to Tile and replaced by its terminal object;
  /// other items come back as stored.
  /// </summary>
  public PdfObject GetItem(int index, bool resolve)
  {
    if (index < 0 || index >= this.items.Count)
      return null;
    PdfObject item = this.items[index];
    if (resolve && PdfObject.IsType(item, 12))
      item = ((Tile) item).GetTerminal();
    return item;
  }

  public async System.Threading.Tasks.Task<PdfObject> GetItemAsync(int index, bool resolve)
  {
    if (index >= 0 && index < this.items.Count)
    {
      PdfObject item = this.items[index];
      if (resolve && PdfObject.IsType(item, 12))
        item = await ((Tile) item).GetTerminalAsync();
      return item;
    }
    return null;
  }

  /// <summary>
  /// Overwrites the slot without clearing the parent of the object being displaced; an out-of-range
  /// index throws.
  /// </summary>
  public virtual void Replace(int index, PdfObject item)
  {
    this.items[index] = item;
    item.parent = this;
    this.PrepareWrite();
  }

  public virtual async System.Threading.Tasks.Task ReplaceAsync(int index, PdfObject item)
  {
    this.items[index] = item;
    item.parent = this;
    await this.PrepareAsync();
  }

  public virtual int Count2() => this.items.Count;

  /// <summary>
  /// Detaches every child before emptying the list; with writing on, the stored bytes become the
  /// bracket, StreamData and the closing bracket.
  /// </summary>
  public virtual void Clear()
  {
    int count = this.items.Count;
    for (int index = 0; index < count; ++index)
      this.items[index].parent = null;
    this.items.Clear();
    this.PrepareWrite();
  }

  public virtual async System.Threading.Tasks.Task ClearAsync()
  {
    int count = this.items.Count;
    for (int index = 0; index < count; ++index)
      this.items[index].parent = null;
    this.items.Clear();
    await this.PrepareAsync();
  }

  public void AddInt(int value)
  {
    NumericField number = NumericField.Create(this.source);
    number.SetInt(value);
    this.Add(number);
  }

  public async System.Threading.Tasks.Task AddIntAsync(int value)
  {
    NumericField number = NumericField.Create(this.source);
    await number.SetIntAsync(value);
    await this.AddAsync(number);
  }

  public void AddDouble(double value) => this.AddDouble(value, false);

  public async System.Threading.Tasks.Task AddDoubleAsync(double value) => await this.AddDoubleAsync(value, false);

  /// <summary>
  /// With clearEncoding, the number's encodedData is emptied before the value is set.
  /// </summary>
  public void AddDouble(double value, bool clearEncoding)
  {
    NumericField number = NumericField.Create(this.source);
    if (clearEncoding)
      number.encodedData = SecurityProviderBase.EmptyBytes;
    number.SetDouble(value);
    this.Add(number);
  }

  public async System.Threading.Tasks.Task AddDoubleAsync(double value, bool clearEncoding)
  {
    NumericField number = NumericField.Create(this.source);
    if (clearEncoding)
      number.encodedData = SecurityProviderBase.EmptyBytes;
    await number.SetDoubleAsync(value);
    await this.AddAsync(number);
  }

  public void AddValue(string value)
  {
    RoutePath path = RoutePath.Create(this.source);
    path.SetPath(value);
    this.Add(path);
  }

  public async System.Threading.Tasks.Task AddValueAsync(string value)
  {
    RoutePath path = RoutePath.Create(this.source);
    path.SetPath(value);
    await this.AddAsync(path);
  }

  /// <summary>
  /// Builds the opening bracket, then StreamData, then the items, then the closing bracket, and
  /// hands the whole array to base.SetData.
  /// </summary>
  public override void PrepareWrite()
  {
    if (!this.autoWrite)
      return;
    ByteBuffer2 buffer = new ByteBuffer2();
    buffer.AppendChar('[');
    buffer.AppendBytes(this.StreamData);
    int count = this.items.Count;
    // The offset is the bracket plus StreamData; for example, with 3 bytes of StreamData it is 4,
    // and each item's position is increased by 4.
    int offset = buffer.GetLength();
    for (int index = 0; index < count; ++index)
      this.items[index].position += offset;
    this.WriteItems(buffer);
    buffer.AppendChar(']');
    base.SetData(buffer.ToArray());
  }

  public override async System.Threading.Tasks.Task PrepareAsync()
  {
    if (this.autoWrite)
    {
      ByteBuffer2 buffer = new ByteBuffer2();
      buffer.AppendChar('[');
      buffer.AppendBytes(this.StreamData);
      int count = this.items.Count;
      int offset = buffer.GetLength();
      for (int index = 0; index < count; ++index)
        this.items[index].position += offset;
      await this.WriteItemsAsync(buffer);
      buffer.AppendChar(']');
      await base.SetDataAsync(buffer.ToArray());
    }
  }

  /// <summary>
  /// Writes each child, choosing the separator in one of two ways depending on whether prefix is
  /// empty.
  /// </summary>
  private void WriteItems(ByteBuffer2 buffer)
  {
    int count = this.items.Count;
    for (int index = 0; index < count; ++index)
    {
      PdfObject item = this.items[index];
      // With no prefix, a space goes before an item only if the previous item has zero encoded
      // length and the item is not type 9. Neither item may be a type-14 string with format 1, and
      // neither may be type 1 or 4. For example, two plain items give "A B".
      if (index > 0 && this.prefix.Length == 0)
      {
        PdfObject previous = this.items[index - 1];
        if (previous.GetEncodedLength() == 0 && !PdfObject.IsType(item, 9))
        {
          if (!PdfObject.IsType(previous, 14) || ((PdfString) previous).GetFormat() != 1)
          {
            if (!PdfObject.IsType(item, 14) || ((PdfString) item).GetFormat() != 1)
            {
              if (!PdfObject.IsType(previous, 1) && !PdfObject.IsType(previous, 4) && !PdfObject.IsType(item, 1) && !PdfObject.IsType(item, 4))
                buffer.AppendChar(' ');
            }
          }
        }
      }
      item.Write2(buffer);
      // A non-empty prefix goes between items but never after the last, so items A and B with
      // prefix "," give "A,B".
      if (this.prefix.Length != 0 && index < count - 1)
        buffer.AppendBytes(this.prefix);
    }
  }

  /// <summary>
  /// Async mirror of WriteItems with the same spacing rules, awaiting WriteAsync for each child.
  /// </summary>
  private async System.Threading.Tasks.Task WriteItemsAsync(ByteBuffer2 buffer)
  {
    int count = this.items.Count;
    for (int index = 0; index < count; ++index)
    {
      PdfObject item = this.items[index];
      if (index > 0 && this.prefix.Length == 0)
      {
        PdfObject previous = this.items[index - 1];
        if (previous.GetEncodedLength() == 0 && !PdfObject.IsType(item, 9))
        {
          if (!PdfObject.IsType(previous, 14) || ((PdfString) previous).GetFormat() != 1)
          {
            if (!PdfObject.IsType(item, 14) || ((PdfString) item).GetFormat() != 1)
            {
              if (!PdfObject.IsType(previous, 1) && !PdfObject.IsType(previous, 4) && !PdfObject.IsType(item, 1) && !PdfObject.IsType(item, 4))
                buffer.AppendChar(' ');
            }
          }
        }
      }
      await item.WriteAsync(buffer);
      if (this.prefix.Length != 0 && index < count - 1)
        buffer.AppendBytes(this.prefix);
    }
  }

  /// <summary>
  /// Builds a readable form from each item's ToString, always separated by single spaces,
  /// regardless of prefix, StreamData or the spacing rules used for the byte form.
  /// </summary>
  public override string ToString19()
  {
    StringBuilder stringBuilder = new StringBuilder();
    stringBuilder.Append('[');
    int count = this.items.Count;
    for (int index = 0; index < count; ++index)
    {
      if (index > 0)
        stringBuilder.Append(" ");
      stringBuilder.Append(this.items[index].ToString());
    }
    stringBuilder.Append(']');
    return stringBuilder.ToString();
  }
}
}
