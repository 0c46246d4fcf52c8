/*
 * Collects insert, delete and bookmark edits against one HTML string and applies them lazily to a
 * StringBuilder copy when ModifiedHTML is read. Every position a caller passes refers to the
 * original text. AddMod checks bounds, bookmark uniqueness and overlaps, then queues an
 * HTMLModification. ApplyModifications replays the pending edits in queue order and uses
 * AdjustOffsetsFor to move later edits to where they belong in the edited text. The search helpers
 * read only the original text and its lower-cased copy, so their results stay in original
 * coordinates and can be passed straight to Insert, Delete or MarkPosition. ChangeTag chains a
 * search, a parse and a delete plus an insert.
 */
using System;
using System.Collections;
using System.Text;

namespace Dranelix
{
	public class HTMLModifications
	{
		protected string _originalHTML = null;
		/// <summary>
		/// Case-insensitive searches run on this copy, and the indices they return are then used
		/// against _originalHTML.
		/// </summary>
		protected string _htmlLC = null;
		protected StringBuilder _modifiedHTML = null;
		public string OriginalHTML { get { return _originalHTML; } }
		/// <summary>
		/// Only edits queued since the last read are applied, so reading repeatedly does no
		/// repeated work.
		/// </summary>
		public string ModifiedHTML {  get { if (numCalcedMods < mods.Count) ApplyModifications(); return _modifiedHTML.ToString(); } }

		protected ArrayList mods = new ArrayList();
		/// <summary>
		/// Edits mods[0] up to mods[numCalcedMods - 1] are already in _modifiedHTML. Later entries
		/// are still pending.
		/// </summary>
		protected int numCalcedMods = 0;
		/// <summary>
		/// Maps each bookmark name to its edit. Edits queued with a null name are not stored here.
		/// </summary>
		protected Hashtable bookmarks = new Hashtable();
		
		public HTMLModifications(string html)
		{
			_originalHTML = html;
			_htmlLC = html.ToLower();
			_modifiedHTML = new StringBuilder(_originalHTML);
		}
		public void MarkPosition(int pos, string bookmark)
		{
			AddMod(HTMLModification.TextAction.markPosition, pos, 0, null, bookmark);
		}
		/// <summary>
		/// The StringBuilder is stored by reference. Changes made to it before ModifiedHTML is read
		/// end up in the inserted text and in the edit's Length.
		/// </summary>
		public void Insert(int pos, StringBuilder text, string bookmark)
		{
			AddMod(HTMLModification.TextAction.insert, pos, text.Length, text, bookmark);
		}
		public void Insert(int pos, string text, string bookmark)
		{
			AddMod(HTMLModification.TextAction.insert, pos, text.Length, text, bookmark);
		}
		public void Delete(int pos, int length, string bookmark)
		{
			AddMod(HTMLModification.TextAction.delete, pos, length, null, bookmark);
		}
		
		/// <summary>
		/// Returns the bookmark's Start in original-text coordinates, not its place in the modified
		/// text. Returns -1 for a null or unknown name.
		/// </summary>
		public int GetBookmarkPos(string bookmark)
		{
			if (bookmark == null)
				return -1;
			HTMLModification hMod = bookmarks[bookmark] as HTMLModification;
			if (hMod == null)
				return -1;
			return hMod.Start;
		}
		
		/// <summary>
		/// Fails without changing anything when newName is already taken. That includes renaming a
		/// bookmark to its own name.
		/// </summary>
		public bool RenameBookmark(string oldName, string newName) 
		{
			if (oldName == null || newName == null || bookmarks[newName] != null)
				return false;
			HTMLModification hMod = bookmarks[oldName] as HTMLModification;
			if (hMod == null)
				return false;
			bookmarks.Remove(oldName);
			bookmarks[newName] = hMod;
			hMod.Name = newName;
			return true;
		}
		
		protected void AddMod(HTMLModification.TextAction action, int start, int length, object text, string bookmark)
		{
			// A delete must start before the end of the text. A marker or insert may also start
			// exactly at the end. Example with a 10-char original: Insert(10, ...) is accepted,
			// Delete(10, 1) throws.
			if ((start >= _originalHTML.Length && action == HTMLModification.TextAction.delete) ||
				(start > _originalHTML.Length && action != HTMLModification.TextAction.delete))
				throw new ArgumentException("start position too great", "start");
			// Example with a 10-char original: Delete(8, 2) is accepted, while Delete(8, 3)
			// reaches index 11 and throws.
			if (start + length > _originalHTML.Length && action == HTMLModification.TextAction.delete)
				throw new ArgumentException("length too great", "length");
			if (bookmark != null && bookmarks[bookmark] != null)
				throw new ArgumentException("Bookmark with same name exists already.", "bookmark");
			// All checks run before anything is stored, so a rejected edit leaves the bookmarks
			// and the queue unchanged.
			CheckForOverlappings(action, start, length);
			
			HTMLModification hMod = new HTMLModification(action, start, length, text, bookmark);
			if (bookmark != null)
				bookmarks.Add(bookmark, hMod);
			mods.Add(hMod);
		}

		protected void ApplyModifications()
		{
			// Edits apply in the order they were added. Each shifts the Offset of every later edit
			// so its original Start maps into the current text. Edits added after an earlier call
			// first get the shifts of the edits applied then; those already applied keep theirs.
			for (int i = 0; i < numCalcedMods; i++)
				AdjustOffsetsFor((HTMLModification)mods[i], numCalcedMods);
			for (int i = numCalcedMods; i < mods.Count; i++)
			{
				HTMLModification hMod = (HTMLModification)mods[i];
				switch (hMod.Action)
				{
					case HTMLModification.TextAction.insert:
						// Trace: with original "abcdef", Insert(2, "XY") then Delete(4, 2) gives
						// "abXYcdef". The delete then gets offset +2 and removes at 6, which is
						// the "ef" of the original, leaving "abXYcd".
						_modifiedHTML.Insert(hMod.Start + hMod.Offset, hMod.Text);
						AdjustOffsetsFor(hMod, i + 1);
						break;
					case HTMLModification.TextAction.delete:
						_modifiedHTML.Remove(hMod.Start + hMod.Offset, hMod.Length);
						AdjustOffsetsFor(hMod, i + 1);
						break;
					default: //do nothing
						break;
				}
			}
			// Marks every queued edit as applied, so the next read starts with the first edit
			// added after this point.
			numCalcedMods = mods.Count;
		}
			
		/// <summary>
		/// An insert at the same start shifts later edits after it, so two inserts at one position
		/// appear in queue order. A delete only shifts edits starting after its start, since none
		/// may start inside it. Only the edits from firstIdx on are shifted.
		/// </summary>
		protected void AdjustOffsetsFor(HTMLModification mod, int firstIdx)
		{
			for (int i = firstIdx; i < mods.Count; i++)
			{
				HTMLModification otherMod = (HTMLModification)mods[i];
				switch (mod.Action)
				{
					case HTMLModification.TextAction.insert:
						// The >= means a later insert at the same position goes after this one's
						// text, keeping queue order.
						if (otherMod.Start >= mod.Start)
							otherMod.AddOffset(mod.Length);
						break;
					case HTMLModification.TextAction.delete:
						//we know at this point that there cannot be a start position in between 
						//mod.Start and mod.Start + mod.Length (wouldn't be valid), therefore
						//the beginning anchor of the modification is more important and not the
						//end anchor
						if (otherMod.Start > mod.Start)
							otherMod.AddOffset(-mod.Length);
						break;
					default: //do nothing
						break;
				}
			}
		}
		
		protected void CheckForOverlappings(HTMLModification.TextAction action, int start, int length)
		{
			// Together with the bounds checks, these rules guarantee every edit's start stays a
			// valid anchor after the earlier edits are applied.
			switch (action)
			{
				case HTMLModification.TextAction.delete:
					foreach (HTMLModification mod in mods)
						if (mod.Action == HTMLModification.TextAction.delete)
						{
							// Compares inclusive ranges. Example: an existing delete (5, 3) covers
							// 5..7. A new delete (7, 2) covers 7..8 and throws, while (8, 2) is
							// accepted.
							if (mod.Start + mod.Length - 1 >= start && start + length - 1 >= mod.Start)
								throw new ApplicationException("Deletion intersects with an already deleted range!");
						} 
						else 
						{
							// Markers and inserts exactly at the delete's start or end are
							// allowed. Only starts strictly inside the range are rejected.
							if (mod.Start > start && mod.Start < start + length)
								throw new ApplicationException("Other modifications already start within the range to delete!");
						}
					break;
				default:
					foreach (HTMLModification mod in mods)
						if (mod.Action == HTMLModification.TextAction.delete && mod.Start < start && mod.Start + mod.Length > start)
							throw new ApplicationException("Modification starts within an already deleted range!");
					break;
			}
		}

		public int FindText(string text, int startIdx, bool ignoreCase)
		{
			// Returns -1 at or past the end instead of searching there.
			if (startIdx >= _htmlLC.Length)
				return -1;
			if (!ignoreCase)
				return _originalHTML.IndexOf(text, startIdx);
			else
				return _htmlLC.IndexOf(text.ToLower(), startIdx);
		}

		/// <summary>
		/// Returns the range from '&lt;' to the next '&gt;', both inclusive. Candidates with no
		/// content are skipped, such as a '&lt;' followed by another '&lt;', "&lt;&gt;" or "&lt;
		/// &gt;". Example: "a&lt;&lt;b&gt;c" from 0 gives startIdx 2 and endIdx 4.
		/// </summary>
		public TextRange FindNextTag(int startIdx)
		{
			TextRange tr = new TextRange();
			if (startIdx >= _htmlLC.Length)
			{
				tr.Valid = false;
				return tr;
			}

			while (true)
			{
				tr.startIdx = _htmlLC.IndexOf('<', startIdx);
				// A '<' in the last two positions leaves no room for both tag content and a
				// closing '>'.
				if (tr.startIdx < 0 || tr.startIdx >= _htmlLC.Length - 2)
				{
					tr.Valid = false;
					return tr;
				}
				// Moves the search start forward one position at a time, so a rejected '<' keeps
				// being found until startIdx passes it.
				startIdx++;
				tr.endIdx = _htmlLC.IndexOfAny(new char[]{'>', '<'}, tr.startIdx + 1);
				if (tr.endIdx < 0)
				{
					tr.Valid = false;
					return tr;
				}
				if (_htmlLC[tr.endIdx] == '<')
					continue; //no tag content since we found another opening tag first
				if (tr.startIdx + 1 >= tr.endIdx)
					continue; //no tag content (it's an empty tag in fact '<>') 
				string tag = _htmlLC.Substring(tr.startIdx + 1, tr.endIdx - tr.startIdx - 1).Trim();
				if (tag.Length > 0) //i.e. if it is not an empty tag '<>'
					break;
			}
			return tr;
		}

		/// <summary>
		/// Reads from the original-case text. Only the tag name is lower-cased, and attribute text
		/// keeps its case. Example: "&lt;A HREF='x'&gt;" gives tag "a" and attribs "HREF='x'". A
		/// closing tag "&lt;/P&gt;" gives tag "/p".
		/// </summary>
		public bool AnalyzeTag(TextRange tagPos, out string tag, out string attribs)
		{
			tag = null;
			attribs = null;
			tag = _originalHTML.Substring(tagPos.startIdx + 1, tagPos.endIdx - tagPos.startIdx - 1).Trim();
			if (tag.Length == 0)
				return false;

			int pos = tag.IndexOfAny(new char[]{' ', '\r', '\n', '\t'});
			if (pos < 0)
				attribs = "";
			else
			{
				attribs = tag.Substring(pos + 1).Trim();
				tag = tag.Substring(0, pos);
			}
			tag = tag.ToLower();
			return true;
		}

		/// <summary>
		/// tagStartPos must be the exact '&lt;' of a tag, otherwise false is returned. Names in
		/// newAttribs are lower-cased to match SplitAttribs. A name prefixed with '+' puts its
		/// value before the current one: an existing class "a" with "+class" = "b " becomes "b a".
		/// Attributes are written in Hashtable order. Valueless attributes stored as true are
		/// written as name="True".
		/// </summary>
		public bool ChangeTag(int tagStartPos, string newTagName, Hashtable newAttribs, bool clearAttribs)
		{
			TextRange tr = FindNextTag(tagStartPos);
			if (!tr.Valid || tr.startIdx != tagStartPos)
				return false;

			string tagName, combinedAttribs;
			if (!AnalyzeTag(tr, out tagName, out combinedAttribs))
				return false;
			Hashtable attribs = null;
			if (!clearAttribs)
			{
				SplitAttribs(combinedAttribs, out attribs);
			}
			if (attribs == null)
				attribs = new Hashtable();
			if (newAttribs != null)
				foreach (DictionaryEntry de in newAttribs)
				{
					string key = de.Key.ToString().ToLower();
					if (key.StartsWith("+"))
					{
						key = key.Substring(1);
						attribs[key] = de.Value.ToString() + attribs[key];
					}
					else
						attribs[key] = de.Value;
				}
			StringBuilder tag = new StringBuilder("<");
			tag.Append(newTagName);
			foreach (DictionaryEntry de in attribs)
			{
				tag.Append(" ");
				tag.Append(de.Key);
				tag.Append("=\"");
				tag.Append(de.Value);
				tag.Append("\"");
			}
			tag.Append(">");
			// The delete is queued first and the insert after it at the same start. The overlap
			// check allows an insert at a delete's own start, and the insert's text then takes the
			// tag's place.
			Delete(tr.startIdx, tr.endIdx - tr.startIdx + 1, null);
			Insert(tr.startIdx, tag.ToString(), null);
			return true;
		}

		/// <summary>
		/// Parses attribute text into lower-cased names. Valueless attributes map to true, and
		/// quoted or bare values map to strings. Example: `href="a b" checked id=x` gives href = "a
		/// b", checked = true and id = "x". Null or blank input leaves attribs null. Malformed
		/// input, such as a dangling '=' or an unclosed quote, stops parsing and keeps the pairs
		/// found so far.
		/// </summary>
		public void SplitAttribs(string combinedAttribs, out Hashtable attribs)
		{
			attribs = null;
			if (combinedAttribs == null)
				return;
			combinedAttribs = combinedAttribs.Trim();
			if (combinedAttribs.Length == 0)
				return;
			attribs = new Hashtable();
		
			while (combinedAttribs.Length > 0)
			{
				int attribEndIdx = combinedAttribs.IndexOfAny(new char[]{' ', '\r', '\n', '\t', '='});
				// The final token with no '=' or whitespace after it is a valueless attribute.
				if (attribEndIdx < 0)
					attribEndIdx = combinedAttribs.Length;
				string name = combinedAttribs.Substring(0, attribEndIdx).Trim().ToLower();
				if (name.Length == 0)
					return;
				combinedAttribs = combinedAttribs.Substring(attribEndIdx).Trim();
				// A name followed by whitespace and then something other than '=' is also
				// valueless. The next token is parsed as the next name.
				if (combinedAttribs.Length == 0 || combinedAttribs[0] != '=')
					attribs[name] = true;
				else
				{
					if (combinedAttribs.Length < 2)
						return;
					combinedAttribs = combinedAttribs.Substring(1).Trim();
					if (combinedAttribs.Length == 0)
						return;
					char c = combinedAttribs[0];
					string val = null;
					if (c == '\"' || c == '\'')
					{
						if (combinedAttribs.Length <= 1)
							return;
						int pos = combinedAttribs.IndexOf(c, 1);
						if (pos < 0)
							return;
						val = combinedAttribs.Substring(1, pos - 1);
						combinedAttribs = combinedAttribs.Substring(pos + 1).Trim();
					} 
					else
					{
						int wsPos = combinedAttribs.IndexOfAny(new char[]{' ', '\r', '\n', '\t'});
						if (wsPos < 0)
						{
							val = combinedAttribs;
							combinedAttribs = "";
						} 
						else
						{
							val = combinedAttribs.Substring(0, wsPos);
							combinedAttribs = combinedAttribs.Substring(wsPos + 1).Trim();
						}
					}
					attribs[name] = val;
				}
			}
		}
		
		/// <summary>
		/// Matches "&lt;tag" only when it is followed by '&gt;' or whitespace, so searching for "b"
		/// skips "&lt;br&gt;". Matching ignores case. endIdx is the index of the closing '&gt;'.
		/// </summary>
		public TextRange FindStartTag(string tag, int startIdx)
		{
			TextRange tr = new TextRange();
			if (startIdx >= _htmlLC.Length)
			{
				tr.Valid = false;
				return tr;
			}
			string intag = "<" + tag.ToLower();
			while (true)
			{
				tr.startIdx = _htmlLC.IndexOf(intag, startIdx);
				if (tr.startIdx < 0)
				{
					tr.Valid = false;
					return tr;
				}
				if (tr.startIdx + intag.Length >= _htmlLC.Length)
				{
					tr.Valid = false;
					return tr;
				}
				if (_htmlLC[tr.startIdx + intag.Length] == '>')
				{
					// For a bare tag such as "<p>", the '>' sits right after the name.
					tr.endIdx = tr.startIdx + intag.Length;
					return tr;
				}
				if (char.IsWhiteSpace(_htmlLC[tr.startIdx + intag.Length]))
					break;
				startIdx++;
			}
			tr.endIdx = _htmlLC.IndexOf('>', tr.startIdx + intag.Length + 1);
			if (tr.endIdx < 0)
				tr.Valid = false;
			return tr;
		}

		/// <summary>
		/// Matches only the exact form "&lt;/tag&gt;". Unlike the other finders, endIdx is one past
		/// the '&gt;'. Example: "&lt;/p&gt;" at 10 gives endIdx 14.
		/// </summary>
		public TextRange FindEndTag(string tag, int startIdx)
		{
			TextRange tr = new TextRange();
			if (startIdx >= _htmlLC.Length)
			{
				tr.Valid = false;
				return tr;
			}
			string endtag = "</" + tag.ToLower() + ">";
			tr.startIdx = _htmlLC.IndexOf(endtag, startIdx);
			if (tr.startIdx < 0)
			{
				tr.Valid = false;
				return tr;
			}
			tr.endIdx = tr.startIdx + endtag.Length;

			return tr;
		}

		/// <summary>
		/// Copies up to length characters of the original text from start, with each tag replaced
		/// by one space. Trace with "ab&lt;i&gt;cd&lt;/i&gt;", start 0 and length 11: "ab" is
		/// copied, then a space, then "cd", then a space. At 11 no tag remains, so an empty tail is
		/// appended, giving "ab cd ".
		/// </summary>
		public string GetStrippedText(int start, int length)
		{
			TextRange tr;
			int curPos = start;
			StringBuilder textOnly = new StringBuilder();
			while (true)
			{
				int rest = length - (curPos - start);
				if (rest < 0)
					break;
				tr = FindNextTag(curPos);
				if (!tr.Valid) //end of html doc
				{
					if (curPos + rest >= _originalHTML.Length)
						textOnly.Append(_originalHTML.Substring(curPos));
					else
						textOnly.Append(_originalHTML.Substring(curPos, rest));
					break;
				}
				// A tag that begins past the range is clipped to rest. The space is still
				// appended, and rest then goes negative, which ends the loop.
				textOnly.Append(_originalHTML.Substring(curPos, Math.Min(tr.startIdx - curPos, rest)));
				textOnly.Append(' ');
				curPos = tr.endIdx + 1;
			}
			return textOnly.ToString();
		}
	}
}
