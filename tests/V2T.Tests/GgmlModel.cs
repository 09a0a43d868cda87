using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace V2T.Tests;

// A tiny ggml whisper model, written at run time, whose decoder always says the same words: each
// token of a chain (start, <|0.00|>, the words, <|1.00|>, eot) has a one-hot embedding, and the
// decoder's MLP turns each chain token into the next. Encoder and attention weights are zero, so
// what is "heard" does not depend on the audio or the prompt. Format: reference/ggml-model.md.
internal static class GgmlModel
{
    const int Vocab = 51864, AudioCtx = 16, TextCtx = 64, Mels = 1;
    const int Eot = 50256, Sot = 50257, Translate = 50357, Transcribe = 50358, Beg = 50363;

    /// <summary>Writes the model; whisper then transcribes any audio as these token texts joined
    /// (e.g. " Fire", " the", " gattling").</summary>
    public static void Write(string path, params string[] words)
    {
        // One dimension per chain step: 0 for the start tokens, 1 for <|0.00|>, 2..n+1 for the
        // words, n+2 for <|1.00|> and n+3 for eot. With three words, d is 7.
        int n = words.Length, d = n + 4;
        // The embedding row (dimension) of each chain token; the words are token ids 1..n.
        var dim = new Dictionary<int, int> { [Sot] = 0, [Transcribe] = 0, [Translate] = 0, [Beg] = 1, [Beg + 50] = n + 2, [Eot] = n + 3 };
        for (int i = 0; i < n; i++) dim[1 + i] = 2 + i;

        using var w = new BinaryWriter(File.Create(path));
        w.Write(0x67676d6c);
        // Encoder and decoder each get width d and one head and one layer, matching the single
        // blocks.0 written below.
        foreach (int h in new[] { Vocab, AudioCtx, d, 1, 1, TextCtx, d, 1, 1, Mels, 1 }) w.Write(h);
        w.Write(Mels); w.Write(201);
        // The mel filters are all zero. With the conv weights also zero, nothing from the audio
        // reaches the decoder.
        for (int i = 0; i < Mels * 201; i++) w.Write(0f);
        // The token count is n+1 because " " takes id 0, which puts the words at ids 1..n as the
        // dim table expects.
        w.Write(n + 1);
        foreach (var t in words.Prepend(" "))        // " " must be a token: whisper looks it up
        {
            var b = Encoding.UTF8.GetBytes(t);
            w.Write(b.Length); w.Write(b);
        }

        void Tensor(string name, bool half, int[] ne, Func<int, float> at = null)
        {
            w.Write(ne.Length); w.Write(name.Length); w.Write(half ? 1 : 0);
            foreach (int x in ne) w.Write(x);
            w.Write(Encoding.ASCII.GetBytes(name));
            // The value count is the product of the dimensions. For example, [d, 4d] with d = 7
            // holds 196 values.
            int count = ne.Aggregate(1, (a, b) => a * b);
            for (int i = 0; i < count; i++)
            {
                float v = at?.Invoke(i) ?? 0f;
                // The half flag written in the header and the value width written here must agree,
                // or every later tensor is read out of step.
                if (half) w.Write((Half)v); else w.Write(v);
            }
        }
        void Block(string p, bool cross, Func<int, float> mlp0 = null, Func<int, float> mlp0b = null,
                   Func<int, float> mlp2 = null)
        {
            Func<int, float> one = _ => 1f;
            Tensor(p + "mlp_ln.weight", false, new[] { d }, one);
            Tensor(p + "mlp_ln.bias", false, new[] { d });
            Tensor(p + "mlp.0.weight", true, new[] { d, 4 * d }, mlp0);
            Tensor(p + "mlp.0.bias", false, new[] { 4 * d }, mlp0b);
            Tensor(p + "mlp.2.weight", true, new[] { 4 * d, d }, mlp2);
            Tensor(p + "mlp.2.bias", false, new[] { d });
            foreach (var a in cross ? new[] { "attn", "cross_attn" } : new[] { "attn" })
            {
                Tensor(p + a + "_ln.weight", false, new[] { d }, one);
                Tensor(p + a + "_ln.bias", false, new[] { d });
                foreach (var m in new[] { "query", "key", "value", "out" }) Tensor(p + a + "." + m + ".weight", true, new[] { d, d });
                // No key bias is written.
                foreach (var m in new[] { "query", "value", "out" }) Tensor(p + a + "." + m + ".bias", false, new[] { d });
            }
        }

        Tensor("encoder.positional_embedding", false, new[] { d, AudioCtx });
        Tensor("encoder.conv1.weight", true, new[] { 3, Mels, d });
        Tensor("encoder.conv1.bias", false, new[] { 1, d });
        Tensor("encoder.conv2.weight", true, new[] { 3, d, d });
        Tensor("encoder.conv2.bias", false, new[] { 1, d });
        Tensor("encoder.ln_post.weight", false, new[] { d }, _ => 1f);
        Tensor("encoder.ln_post.bias", false, new[] { d });
        Block("encoder.blocks.0.", false);

        // Layer norm of 9*e_k gives sqrt(d-1) at k and -1/sqrt(d-1) elsewhere: hidden unit k adds
        // the bias that zeroes the "elsewhere" value, and writes into dimension k+1.
        float off = 1f / MathF.Sqrt(d - 1);
        Tensor("decoder.positional_embedding", false, new[] { d, TextCtx });
        Tensor("decoder.token_embedding.weight", true, new[] { d, Vocab },
            i => dim.TryGetValue(i / d, out int k) && k == i % d ? 9f : 0f);
        Tensor("decoder.ln.weight", false, new[] { d }, _ => 1f);
        Tensor("decoder.ln.bias", false, new[] { d });
        Block("decoder.blocks.0.", true,
            i => i / d == i % d ? 1f : 0f,                       // [d, 4d]: hidden j = i / d reads dim i % d
            i => i < d ? off : 0f,
            i => i % (4 * d) < d - 1 && i / (4 * d) == i % (4 * d) + 1 ? 37.5f : 0f);   // [4d, d]: dim i/4d from hidden i%4d
    }
}
