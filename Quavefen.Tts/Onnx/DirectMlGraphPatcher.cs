using Onnx;

namespace Quavefen.Tts.Onnx;

/// <summary>
/// Makes the fp16 dit_step and decoder graphs runnable the way the engine drives them under
/// DirectML: float32 in and out (a Cast to fp16 behind every fp16 input, a Cast back in front of
/// every fp16 output), the voice prefix state fixed at <see cref="PrefixFrames"/> frames and the
/// batch at 1, and initializers no longer listed as inputs, so the shapes are static enough for
/// DirectML to compile each frame bucket.
/// </summary>
public static class DirectMlGraphPatcher
{
    /// <summary>The prefix frames of the voice state the GPU buckets are built for.</summary>
    public const int PrefixFrames = 125;

    public sealed record PatchStats(int CastInputs, int CastOutputs, int FixedDims)
    {
        public override string ToString() => $"{CastInputs} inputs and {CastOutputs} outputs cast to float32, {FixedDims} dims fixed";
    }

    public static PatchStats Patch(string src, string dst)
    {
        var model = ModelProto.Parser.ParseFromFile(src);
        var graph = model.Graph;
        graph.RemoveInitializersFromInputs();
        const int Fp16 = (int)TensorProto.Types.DataType.Float16, Fp32 = (int)TensorProto.Types.DataType.Float;
        int castIn = 0, castOut = 0, fixedDims = 0;

        foreach (var input in graph.Input)
        {
            var tensor = input.Type.TensorType;
            var dims = tensor.Shape?.Dim;
            if (dims is not null)
            {
                // voice_cache is [layers, 2, batch, heads, prefix frames, head dim].
                if (input.Name == "voice_cache" && dims.Count == 6 && dims[4].DimValue != PrefixFrames) { dims[4].DimValue = PrefixFrames; fixedDims++; }
                if (dims.Count > 0 && input.Name != "voice_cache" && input.Name != "t" && dims[0].DimValue != 1) { dims[0].DimValue = 1; fixedDims++; }
            }
            if (tensor.ElemType != Fp16) continue;
            // The graph keeps reading the fp16 name; the float32 input feeds it through a Cast.
            var inner = input.Name + "_fp16";
            foreach (var node in graph.Node)
                for (var i = 0; i < node.Input.Count; i++)
                    if (node.Input[i] == input.Name) node.Input[i] = inner;
            graph.Node.Insert(0, Cast(input.Name, inner, Fp16));
            tensor.ElemType = Fp32;
            castIn++;
        }

        foreach (var output in graph.Output)
        {
            var tensor = output.Type.TensorType;
            if (tensor.ElemType != Fp16) continue;
            var inner = output.Name + "_fp16";
            foreach (var node in graph.Node)
            {
                for (var i = 0; i < node.Output.Count; i++)
                    if (node.Output[i] == output.Name) node.Output[i] = inner;
                for (var i = 0; i < node.Input.Count; i++)
                    if (node.Input[i] == output.Name) node.Input[i] = inner;
            }
            graph.Node.Add(Cast(inner, output.Name, Fp32));
            tensor.ElemType = Fp32;
            castOut++;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dst))!);
        model.WriteToFile(dst);
        return new PatchStats(castIn, castOut, fixedDims);
    }

    private static NodeProto Cast(string from, string to, int type)
    {
        var node = new NodeProto { OpType = "Cast", Name = "quavefen_cast_" + to };
        node.Input.Add(from);
        node.Output.Add(to);
        node.Attribute.Add(new AttributeProto { Name = "to", Type = AttributeProto.Types.AttributeType.Int, I = type });
        return node;
    }
}
