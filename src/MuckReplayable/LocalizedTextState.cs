using System;
using TMPro;

namespace MuckReforged;

// What one label showed before translation, so that a re-scan of our own output
// translates the original source again instead of the translated text.
internal sealed class LocalizedTextState
{
	private string? source;

	internal string? Output;
	internal bool ShouldWrite;
	internal string? Key;
	internal int Revision = -1;
	internal TMP_FontAsset? Font;
	internal Func<string, string>? Translator;

	internal string Translate(string current, Func<string, string> translator)
	{
		if (source is null || !string.Equals(current, Output, StringComparison.Ordinal))
		{
			source = current;
		}
		var translated = translator(source);
		Output = string.IsNullOrEmpty(translated) ? source : translated;
		ShouldWrite = !string.Equals(Output, current, StringComparison.Ordinal);
		return Output;
	}

	internal string SourceFor(string text)
		=> source is not null && string.Equals(text, Output, StringComparison.Ordinal) ? source : text;
}
