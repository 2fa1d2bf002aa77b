// Stand-in for Microsoft Word and its interop assembly, which cannot be had here. It holds only the
// types and members that MSPrint calls, and works on the template file as plain text (a .doc
// template in RTF is text): Find and Replace act on that text and SaveAs writes it back.
// On a machine with Office, Microsoft.Office.Interop.Word takes its place.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    public enum WdReplace
    {
        wdReplaceNone,
        wdReplaceAll
    }

    public class _Application
    {
        public Documents Documents { get; } = new Documents();

        public void Quit(object SaveChanges, object OriginalFormat, object RouteDocument)
        {
        }
    }

    public class Application : _Application
    {
    }

    public class Documents
    {
        public _Document Open(ref object FileName, object ConfirmConversions, object ReadOnly, object AddToRecentFiles,
            object PasswordDocument, object PasswordTemplate, object Revert, object WritePasswordDocument,
            object WritePasswordTemplate, object Format, object Encoding, object Visible, object OpenAndRepair,
            object DocumentDirection, object NoEncodingDialog, object XMLTransform)
        {
            // Reads the file as raw text in the system default encoding and ignores the other
            // arguments, whereas Word parses the document, so searches here also see RTF control
            // words.
            return new _Document { Content = File.ReadAllText((string)FileName, System.Text.Encoding.Default) };
        }
    }

    public class _Document
    {
        internal string Content;

        // The whole text is one section.
        public Sections Sections
        {
            get { return new Sections(this); }
        }

        public void SaveAs(ref object FileName, object FileFormat, object LockComments, object Password,
            object AddToRecentFiles, object WritePassword, object ReadOnlyRecommended, object EmbedTrueTypeFonts,
            object SaveNativePictureFormat, object SaveFormsData, object SaveAsAOCELetter, object Encoding,
            object InsertLineBreaks, object AllowSubstitutions, object LineEnding, object AddBiDiMarks)
        {
            // FileFormat and the other arguments are ignored and the text is written back as it
            // stands, whereas Word converts to the given format.
            File.WriteAllText((string)FileName, Content, System.Text.Encoding.Default);
        }

        public void Close(ref object SaveChanges, object OriginalFormat, object RouteDocument)
        {
        }
    }

    public class Sections
    {
        private readonly _Document document;

        internal Sections(_Document document)
        {
            this.document = document;
        }

        public int Count
        {
            // Always 1 here, whereas Word counts the document's real sections.
            get { return 1; }
        }

        public Section this[int index]
        {
            get { return new Section(document); }
        }
    }

    public class Section
    {
        private readonly _Document document;

        internal Section(_Document document)
        {
            this.document = document;
        }

        public Range Range
        {
            get { return new Range(document, 0, document.Content.Length); }
        }
    }

    public class Range
    {
        internal readonly _Document Document;
        internal int Start;
        internal int End;

        internal Range(_Document document, int start, int end)
        {
            Document = document;
            Start = start;
            End = end;
            Find = new Find(this);
        }

        public Find Find { get; }

        // Setting the text replaces this span of the document.
        public string Text
        {
            get { return Document.Content.Substring(Start, End - Start); }
            set
            {
                Document.Content = Document.Content.Substring(0, Start) + value + Document.Content.Substring(End);
                End = Start + value.Length;
            }
        }
    }

    public class Replacement
    {
        public string Text { get; set; }
    }

    public class Find
    {
        private readonly Range range;

        internal Find(Range range)
        {
            this.range = range;
        }

        public Replacement Replacement { get; } = new Replacement();

        // Finds FindText in the range: with MatchWildcards true, "\" takes the next character
        // literally, "?" is one character and "*" the shortest run. Replace wdReplaceAll replaces
        // every match with Replacement.Text; otherwise the range narrows to the first match.
        public bool Execute([Optional] ref object FindText, [Optional] ref object MatchCase,
            [Optional] ref object MatchWholeWord, [Optional] ref object MatchWildcards,
            [Optional] ref object MatchSoundsLike, [Optional] ref object MatchAllWordForms,
            [Optional] ref object Forward, [Optional] ref object Wrap, [Optional] ref object Format,
            [Optional] ref object ReplaceWith, [Optional] ref object Replace, [Optional] ref object MatchKashida,
            [Optional] ref object MatchDiacritics, [Optional] ref object MatchAlefHamza, [Optional] ref object MatchControl)
        {
            string text = (string)FindText;
            // MatchCase, MatchWholeWord and Wrap are ignored, though Word honours them, so
            // matching here is always case-sensitive.
            Regex pattern = new Regex(MatchWildcards is bool && (bool)MatchWildcards ? WildcardPattern(text) : Regex.Escape(text));
            string span = range.Text;
            Match match = pattern.Match(span);
            if (!match.Success)
            {
                return false;
            }
            if (Replace is WdReplace && (WdReplace)Replace == WdReplace.wdReplaceAll)
            {
                // The ReplaceWith argument is ignored and only Replacement.Text is inserted,
                // whereas Word also takes the replacement from ReplaceWith when it is given.
                range.Text = pattern.Replace(span, m => Replacement.Text);
                return true;
            }
            range.Start += match.Index;
            range.End = range.Start + match.Length;
            return true;
        }

        private static string WildcardPattern(string text)
        {
            StringBuilder pattern = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    pattern.Append(Regex.Escape(text[++i].ToString()));
                }
                else if (text[i] == '?')
                {
                    pattern.Append('.');
                }
                else if (text[i] == '*')
                {
                    pattern.Append(".*?");
                }
                else
                {
                    pattern.Append(Regex.Escape(text[i].ToString()));
                }
            }
            return pattern.ToString();
        }
    }
}
