// Stand-in for the Sundown markdown library (not served by any registry): just the members the
// transform command calls. The markdown is turned into HTML by the served Markdig package.
using Markdig;
using Markdig.Extensions.EmphasisExtras;

namespace Sundown
{
	public class HtmlRenderMode
	{
	}

	public class HtmlRenderer
	{
		public HtmlRenderer (HtmlRenderMode mode)
		{
		}
	}

	public class MarkdownExtensions
	{
		public bool Autolink { get; set; }
		public bool FencedCode { get; set; }
		public bool LaxSpacing { get; set; }
		public bool NoIntraEmphasis { get; set; }
		public bool RelaxLineEndings { get; set; }
		public bool SpaceHeaders { get; set; }
		public bool Strikethrough { get; set; }
		public bool SuperScript { get; set; }
		public bool Tables { get; set; }
	}

	public class Markdown
	{
		readonly MarkdownPipeline pipeline;

		public Markdown (HtmlRenderer renderer, MarkdownExtensions extensions)
		{
			// Fenced code and intra-word emphasis rules are CommonMark's own in Markdig.
			var builder = new MarkdownPipelineBuilder ();
			if (extensions.Autolink)
				builder.UseAutoLinks ();
			var emphasis = (extensions.Strikethrough ? EmphasisExtraOptions.Strikethrough : 0)
				| (extensions.SuperScript ? EmphasisExtraOptions.Superscript : 0);
			if (emphasis != 0)
				builder.UseEmphasisExtras (emphasis);
			if (extensions.Tables)
				builder.UsePipeTables ();
			pipeline = builder.Build ();
		}

		public static void Init ()
		{
		}

		public string Transform (string source)
		{
			return Markdig.Markdown.ToHtml (source, pipeline);
		}
	}
}
