using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace QUAROTRO.Core.Anonymize;

/// <summary>
/// <para>After the upstream LLM call returns text carrying <c>[P1]</c> /
/// <c>P1</c> tokens, the Deanonymizer rewrites the real name back in,
/// <b>using the same pseudonym map the Anonymizer used</b>.
/// Consistent pseudonyms are what make the answer coherent — the model
/// referred to <c>P1</c> several times, and they must all restore to the
/// same person.</para>
///
/// <para>Two surfaces, fed identically:</para>
/// <list type="bullet">
/// <item><description><see cref="Rewrite(string, int)"/> — complete answer text
/// (the whole-response path).</description>
/// </item>
/// <item><description><see cref="CreateStreamRewriter()"/> — per-chunk
/// rewriting for the streamed response: a
/// <c>[P1]</c> token arriving across a chunk boundary must not be missed.
/// Tokens are shaped to be regex-stable, so a small hold-back buffer
/// resolves this.</description></item>
/// </list>
/// </summary>
/// <remarks>
/// <para><b>Only known pseudonyms are rewritten.</b> A token the map does
/// not contain is left exactly as it arrived. The model can invent a token
/// of its own, or echo a label from our system prompt; leaving that as it
/// is is correct, and converting it to a <i>made-up</i> name would be worse
/// than useless.</para>
/// </remarks>
public sealed partial class Deanonymizer
{
    private PseudonymMap _map;

    public Deanonymizer(PseudonymMap map)
    {
        _map = map;
    }

    //   Regexes. MUST match PseudonymMap.TokenLetterClass exactly.

    /// <summary>
    /// Bracketed tokens, <c>[P1]</c>…<c>[P99999999]</c>. Rewritten before
    /// bare tokens.
    /// </summary>
    [GeneratedRegex(@"\[([PMAGSLN]\d{1,8})\]")]
    private static partial Regex BracketedToken();

    /// <summary>
    /// Bare tokens, <c>P10</c>…<c>P99999999</c>. The MINIMUM is 2 digits, not 1.
    ///
    /// The risk it avoids: an answer legitimately containing a plain
    /// single-digit cell reference such as <c>P1</c> would have it resolved
    /// to a person. <c>[P1]</c> still resolves through the bracketed form,
    /// because the brackets exclude the miswrite.
    /// </summary>
    [GeneratedRegex(@"(?<![\w\[])([PMAGSLN]\d{2,8})(?![\w\]])")]
    private static partial Regex BareToken();

    /// <summary>
    /// Rewrites every known-pseudonym token in <paramref name="text"/>.
    /// Unknown tokens are left unchanged. Text before <paramref name="startAt"/> is left as it
    /// is; the bare-token lookbehind still reads it.
    /// </summary>
    public string Rewrite(string text, int startAt = 0)
    {
        // Null comes back as null and empty as empty, and neither regex runs on them.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Bracketed first — see BracketedToken().
        text = BracketedToken().Replace(text, m =>
        {
            // An unknown bracketed token keeps its brackets. The bare pass below skips it because
            // its lookarounds reject a token touching "[" or "]", so an unknown "[P10]" comes
            // through both passes unchanged.
            string? real = _map.TryGetReal(m.Groups[1].Value);
            return real is null ? m.Value : real;
        }, -1, startAt);

        // Bare. Only tokens the map knows are rewritten; a
        // well-shaped-but-unknown token must be LEFT ALONE.
        text = BareToken().Replace(text, m =>
        {
            // A bare token is replaced only when the map has it and also yields a name. In every
            // other case the matched text goes back as it was.
            if (_map.TokenExists(m.Groups[1].Value))
            {
                string? real = _map.TryGetReal(m.Groups[1].Value);
                if (real is not null)
                {
                    return real;
                }
            }
            return m.Value;
        }, -1, startAt);

        return text;
    }

    public IReadOnlyList<Segment> RewriteSegments(string text)
    {
        // Null or empty input gives an empty list, never null.
        var segments = new List<Segment>();

        if (string.IsNullOrEmpty(text))
        {
            return segments;
        }

        int cursor = 0;

        // Only bracketed tokens become token segments. Bare tokens are resolved inside the plain
        // spans by Rewrite and carry no Token. With P1 known, "Ask [P1] now" gives "Ask ", then
        // (name, "P1"), then " now".
        foreach (Match match in BracketedToken().Matches(text))
        {
            string token = match.Groups[1].Value;

            string? real = _map.TryGetReal(token);
            if (real is null)
            {
                // An unknown bracketed token is not a boundary. The cursor stays put, so the token
                // falls into the next plain span, and Rewrite leaves it there unchanged.
                continue;
            }

            if (match.Index > cursor)
            {
                segments.Add(new Segment(
                    Rewrite(text[cursor..match.Index]),
                    Token: null));
            }

            segments.Add(new Segment(real, token));

            // The cursor moves past the closing bracket, so no character lands in two segments.
            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
        {
            segments.Add(new Segment(
                Rewrite(text[cursor..]),
                Token: null));
        }

        return segments;
    }
    public StreamRewriter CreateStreamRewriter() => new(this);

    /// <summary>
    /// A piece of rewritten text; <c>Token</c> is the pseudonym it replaced,
    /// or null for plain text.
    /// </summary>
    public sealed record Segment(
        string Text,
        string? Token);

    //   Streaming (chunk-level) rewriting

    public sealed partial class StreamRewriter
    {

        private Deanonymizer _owner;

        /// <summary>
        /// Whatever has been pushed but not yet emitted — i.e. the
        /// longest suffix that could still turn out to be the <i>start</i> of a token.
        /// Never longer than <see cref="TrailingTokenFragment"/>'s worst
        /// case ("[P" + 8 digits), which keeps the added latency
        /// negligible: a few characters, held for a few milliseconds,
        /// with everything before them released.
        /// </summary>
        private readonly StringBuilder _held = new();

        /// <summary>The last character emitted; the next chunk's bare-token lookbehind reads it.</summary>
        private string _before = "";

        public StreamRewriter(Deanonymizer owner) { _owner = owner; }

        /// <summary>
        /// Push one incoming chunk; returns the text that is now safe to
        /// forward to the client.
        ///
        /// May return the empty string — that is the common case while a
        /// token is mid-splice, and it is correct: emitting a half-token
        /// would defeat the whole anonymization exercise.
        /// </summary>
        public string Push(string delta)
        {
            // A null delta appends nothing.
            _held.Append(delta);

            string held = _held.ToString();
            // Held "Ask [P" gives 4, so "Ask " is emitted and "[P" is kept. Pushing "1] now" next
            // makes "[P1] now". That has no trailing fragment, so all of it is emitted with [P1]
            // resolved.
            int holdPoint = HoldPoint(held);

            // Nothing is cleared here, so the whole buffer waits for the next delta.
            if (holdPoint == 0)
            {
                // The entire buffer is a mid-token fragment. Emit nothing.
                return string.Empty;
            }

            // Emit the settled prefix, carry the fragment forward.
            string settled = held[..holdPoint];

            // Only the fragment stays, so the next delta is appended straight after it.
            _held.Clear();
            _held.Append(held[holdPoint..]);

            // Rewrite() runs on the settled prefix only. A chunk can contain
            // a COMPLETE token at its start ("[P1] is…") AND a fragment at
            // its end; rewriting before the holdPoint split would be wasted,
            // because the suffix is not yet final. The character emitted just
            // before it goes along as context, so "abc" then "P10" stays
            // "abcP10", as on the whole-response path.
            string rewritten = _owner.Rewrite(_before + settled, _before.Length)[_before.Length..];
            _before = settled[^1..];
            return rewritten;
        }

        /// <summary>
        /// End of stream. Releases whatever is still held.
        ///
        /// This MUST be called — a stream that ends with "[P1" still in the
        /// buffer would lose the client its closing bytes entirely.
        /// A held fragment that never completed is just text; rewriting it
        /// once more is a no-op for a genuine fragment and a correct
        /// resolution for one that completed on the final chunk.
        /// </summary>
        public string Flush()
        {
            // Clearing first leaves the rewriter empty and reusable. An empty buffer rewrites to
            // "".
            string held = _held.ToString();
            _held.Clear();
            string before = _before;
            _before = "";

            return _owner.Rewrite(before + held, before.Length)[before.Length..];
        }

        /// <summary>
        /// A trailing <b>possible</b> token fragment, from any of its stages:
        /// a lone bracket, a truncated letter run, or a letter + digits with
        /// no terminating bracket or boundary.
        ///
        /// Anchored to the END of the buffer (<c>$</c>).
        ///
        /// The single-letter labels (<c>[M1]</c>, <c>[A1]</c>, <c>[G1]</c>,
        /// <c>[S1]</c>, <c>[L1]</c>, <c>[N1]</c>) share the same shape and
        /// therefore the hazard. Every letter is held; Flush() releases a
        /// genuine fragment, Push never emits a partial token regardless of
        /// which class it belonged to.
        ///
        /// Without P/M/A/G/S/L/N here, a stream that opened a label token then
        /// switched kinds could emit the pseudonym instead of the real name.
        /// </summary> 
        [GeneratedRegex(@"(\[(?:[PMAGSLN]\d{0,8})?|(?<![\w\[])[PMAGSLN]\d{0,8})$")]
        private static partial Regex TrailingTokenFragment();

        /// <summary>
        /// Index at which the already-appended buffer can safely be split into
        /// <c>(emit, hold)</c>. Returns <c>text.Length</c> when there is no
        /// fragment, and <c>0</c> when the whole buffer is one.
        /// </summary>
        private static int HoldPoint(string text)
        {
            // Any match must end at the end of the buffer, so only the trailing run is held. A
            // complete bare "P10" at the end of a chunk is held as well, because the next chunk
            // may extend it ("P100", "P10x"). A closed "[P1]" never matches, because of its "]". A
            // ninth digit stops the match, so the run is released.
            Match m = TrailingTokenFragment().Match(text);
            return m.Success ? m.Index : text.Length;
        }
    }
}
