#!/usr/bin/env python3
"""Writes tiny Articulino graphs with the engine's input and output names and shapes (random
weights, no speech) and a config.json into the folder given as the first argument."""
import json, os, sys
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

LATENT, SPF, LAYERS, HEADS, HEAD_DIM, FEAT, VEC = 96, 960, 1, 1, 4, 512, 768
rng = np.random.default_rng(7)
out = sys.argv[1]
os.makedirs(os.path.join(out, "int8"), exist_ok=True)

def const(name, array):
    return numpy_helper.from_array(np.asarray(array, dtype=np.float32), name)

def ints(name, values):
    return numpy_helper.from_array(np.asarray(values, dtype=np.int64), name)

def save(name, nodes, inputs, outputs, inits):
    graph = helper.make_graph(nodes, name, inputs, outputs, inits)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 7
    onnx.checker.check_model(model)
    onnx.save(model, os.path.join(out, "int8", name + ".onnx"))

f32, i64 = TensorProto.FLOAT, TensorProto.INT64
V = helper.make_tensor_value_info

# text: ids -> features and log durations (about 8 units, 2 frames, a token).
save("text", [
    helper.make_node("Cast", ["text_ids"], ["idf"], to=f32),
    helper.make_node("Unsqueeze", ["idf", "axis"], ["col"]),
    helper.make_node("MatMul", ["col", "w_feat"], ["text_features"]),
    helper.make_node("Mul", ["idf", "zero"], ["z"]),
    helper.make_node("Add", ["z", "log8"], ["log_durations"]),
], [V("text_ids", i64, [1, "n"]), V("language", i64, [1, "n"]), V("text_mask", TensorProto.BOOL, [1, "n"]), V("voice_vector", f32, [1, VEC])],
   [V("text_features", f32, [1, "n", FEAT]), V("log_durations", f32, [1, "n"])],
   [ints("axis", [-1]), const("w_feat", rng.normal(0, 0.02, (1, FEAT))), const("zero", 0.0), const("log8", np.log(8.0))])

# dit_step: velocity towards the frame condition.
save("dit_step", [
    helper.make_node("MatMul", ["frame_cond", "w_cond"], ["target"]),
    helper.make_node("Sub", ["target", "x"], ["velocity"]),
], [V("x", f32, [1, "n", LATENT]), V("t", f32, [1]), V("frame_cond", f32, [1, "n", FEAT]), V("voice_tokens", f32, [1, 32, VEC]),
    V("voice_vector", f32, [1, VEC]), V("voice_cache", f32, [LAYERS, 2, 1, HEADS, "p", HEAD_DIM])],
   [V("velocity", f32, [1, "n", LATENT])], [const("w_cond", rng.normal(0, 0.5, (FEAT, LATENT)))])

# decoder: one frame of latents -> samples_per_frame samples.
save("decoder", [
    helper.make_node("MatMul", ["latents", "w_dec"], ["frames"]),
    helper.make_node("Reshape", ["frames", "flat"], ["waveform"]),
], [V("latents", f32, [1, "f", LATENT])], [V("waveform", f32, [1, "s"])],
   [const("w_dec", rng.normal(0, 0.04, (LATENT, SPF))), ints("flat", [1, -1])])

# encoder: samples -> one latent row a frame.
save("encoder", [
    helper.make_node("Reshape", ["waveform", "by_frame"], ["framed"]),
    helper.make_node("MatMul", ["framed", "w_enc"], ["latents"]),
], [V("waveform", f32, [1, "s"])], [V("latents", f32, [1, "f", LATENT])],
   [ints("by_frame", [1, -1, SPF]), const("w_enc", rng.normal(0, 0.05, (SPF, LATENT)))])

# voice: latents -> tokens, vector and the prefix cache [layers, 2, 1, heads, frames, head_dim].
save("voice", [
    helper.make_node("ReduceMean", ["latents"], ["mean"], axes=[1], keepdims=0),
    helper.make_node("MatMul", ["mean", "w_vec"], ["voice_vector"]),
    helper.make_node("Identity", ["tokens"], ["voice_tokens"]),
    helper.make_node("MatMul", ["latents", "w_cache"], ["kv"]),
    helper.make_node("Reshape", ["kv", "kv_shape"], ["kv6"]),
    helper.make_node("Transpose", ["kv6"], ["voice_cache"], perm=[2, 3, 0, 4, 1, 5]),
], [V("latents", f32, [1, "f", LATENT])],
   [V("voice_tokens", f32, [1, 32, VEC]), V("voice_vector", f32, [1, VEC]), V("voice_cache", f32, [LAYERS, 2, 1, HEADS, "f", HEAD_DIM])],
   [const("w_vec", rng.normal(0, 0.1, (LATENT, VEC))), const("tokens", np.zeros((1, 32, VEC))),
    const("w_cache", rng.normal(0, 0.1, (LATENT, LAYERS * 2 * HEADS * HEAD_DIM))), ints("kv_shape", [1, -1, LAYERS, 2, HEADS, HEAD_DIM])])

json.dump({
    "model": "tiny-test-graphs", "sample_rate": 24000, "latent_dim": LATENT, "samples_per_frame": SPF,
    "duration_units_per_frame": 4, "prefix_frames": 125, "decoder_lead_in_frames": 4, "max_voice_seconds": 8,
    "max_duration_units": 400, "times": [0.0, 0.5], "layers": LAYERS, "heads": HEADS, "head_dim": HEAD_DIM,
    "postprocess": {"low_shelf_db": 2.0, "low_shelf_hz": 180.0, "peak": 0.95},
}, open(os.path.join(out, "config.json"), "w"))
