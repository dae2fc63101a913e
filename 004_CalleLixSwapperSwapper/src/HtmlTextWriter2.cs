/*
 * Writes a complete HTML report through HtmlTextWriter: a page header with an inline stylesheet
 * coloured from the current Windows system colours, then titled tables, rows, headings and
 * name/value pairs, then the page end. Callers must pair the calls: WriteBeginPage before any
 * content and WriteEndPage last, with each WriteBeginTable matched by a WriteEndTable around its
 * rows. Titles, headings and row cells are HTML-encoded before they are written.
 */
using CalleLix.ZALDETOR;
using System;
using System.Drawing;
using System.IO;
using System.Web;
using System.Web.UI;

namespace CalleLix.Swapper.Swapper
{
    public class HtmlTextWriter2 : HtmlTextWriter
    {
        public HtmlTextWriter2(TextWriter writer)
            : base(writer)
        {
        }

        public void WriteBeginPage()
        {
            // Doubled braces are literal CSS braces in the format string; {0} to {5} are the
            // Window, WindowText, ActiveCaption, ActiveCaptionText, InactiveCaption and
            // InactiveCaptionText colours as "#"-prefixed hex.
            Write(
@"<html>
<head>
</head>
<body scroll=""auto"">
<STYLE>
<!--
BODY
{{
	background-color:{4};
	color:{1};
	margin:0 0 0 0;
	padding: .33cm;
}}
table
{{
	width: 100%;
}}
th,td,body
{{
	FONT-SIZE: 8.25pt; 
	FONT-FAMILY: 'Microsoft Sans Serif';
}}
.ct
{{
	border:1 thin {0};
	background: {0};
}}
.ctb
{{
	background: {5};
}}
.f
{{
	background: blue;
}}
.h
{{
	background: {3};
	jordanbackground: #a9bc24;
	color: {2};
	font-weight: bold;
	cursor: hand;
}}
.n
{{
	text-align: left;
}}
.ch
{{
	background: {4};
	color: {5};
	font-weight: bold;
}}
.v
{{
	align: left;
}}
-->
</STYLE>
",
"#"+Format.Color2Hex(SystemColors.Window)
,
"#" + Format.Color2Hex(SystemColors.WindowText)
,
"#" + Format.Color2Hex(SystemColors.ActiveCaption)
,
"#" + Format.Color2Hex(SystemColors.ActiveCaptionText)
,
"#" + Format.Color2Hex(SystemColors.InactiveCaption)
,
"#" + Format.Color2Hex(SystemColors.InactiveCaptionText)
);
        }

        public void WriteEndPage()
        {
            Write("\r\n</body></html>");
        }

        public void WriteBeginTable(string Title)
        {
            // Opens an outer table whose first row is the title bar and whose second row holds an
            // inner table; rows written before WriteEndTable land in that inner table.
            Write(@"<table class=ct>
<tr>
<td class=h>{0}</td>
</tr>
<tr><td>
<table class=ctb>
",
                HttpUtility.HtmlEncode(Title));
        }

        public void WriteEndTable()
        {
            Write(@"
</table>
</td></tr>
</table>
");
        }

        public void WriteTableRow(params object[] coldata)
        {
            // A null array writes nothing at all, unlike WriteTableColumnHeadings, which throws.
            if (coldata == null) return;
            Write(@"<tr>
");
            foreach (object cd in coldata)
            {
                // Values are converted with the writer's FormatProvider, so numbers follow its
                // culture; a null value gives an empty cell.
                Write(@"<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(cd, FormatProvider)));
            }
            Write(@"</tr>
");
        }

        public void WriteTableColumnHeadings(params object[] coldata)
        {
            if (coldata == null) throw new ArgumentNullException("coldata");
            Write(@"<tr>
");
            foreach (object cd in coldata)
            {
                Write(@"<th class=ch>{0}</th>", HttpUtility.HtmlEncode(Convert.ToString(cd, FormatProvider)));
            }
            Write(@"</tr>
");
        }

        public void WriteTableRowNameValue(string Name, object Value)
        {
            // A null name skips the whole row.
            if (Name == null) return;
            Write(@"<tr>
");
            Write(@"<th class=n valign=top>{0}</th><td class=v valign=top>{1}</td>
", HttpUtility.HtmlEncode(Name), WebHelpers.HtmlBreakText(Stuff.Object2String(Value)));
            Write(@"</tr>
");
        }

        public void WriteNewline()
        {
            Write("\r\n<br>\r\n");
        }

        public void WriteSectionBreak()
        {
            Write("\r\n<br><hr nonshade size=4><br>\r\n");
        }
    }
}
