#!/usr/bin/env python3
"""Writes tiny graphs with the engines' input and output names and shapes (random weights, no
speech): `make_tiny_models.py DIR` the Articulino graphs and config.json, `make_tiny_models.py
chatterbox DIR` the four Chatterbox graphs under DIR/onnx."""
import json, os, sys
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

LATENT, SPF, LAYERS, HEADS, HEAD_DIM, FEAT, VEC = 96, 960, 1, 1, 4, 512, 768
rng = np.random.default_rng(7)
chatterbox = sys.argv[1] == "chatterbox"
out = sys.argv[-1]
sub = "onnx" if chatterbox else "int8"
os.makedirs(os.path.join(out, sub), exist_ok=True)

def const(name, array):
    return numpy_helper.from_array(np.asarray(array, dtype=np.float32), name)

def ints(name, values):
    return numpy_helper.from_array(np.asarray(values, dtype=np.int64), name)

def save(name, nodes, inputs, outputs, inits):
    graph = helper.make_graph(nodes, name, inputs, outputs, inits)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 7
    onnx.checker.check_model(model)
    onnx.save(model, os.path.join(out, sub, name + ".onnx"))

f32, i64 = TensorProto.FLOAT, TensorProto.INT64
V = helper.make_tensor_value_info

if chatterbox:
    HIDDEN, VOCAB, LAYERS_LM, HEADS_LM, HD_LM, FRAME = 1024, 8194, 30, 16, 64, 960
    # speech encoder: reference audio -> features, tokens and the speaker's embedding and features.
    save("speech_encoder", [
        # whole frames only: the length is cut down to a multiple of FRAME
        helper.make_node("Shape", ["audio_values"], ["shape"]),
        helper.make_node("Gather", ["shape", "one"], ["length"]),
        helper.make_node("Div", ["length", "frame"], ["frames"]),
        helper.make_node("Mul", ["frames", "frame"], ["whole"]),
        helper.make_node("Slice", ["audio_values", "zero_i", "whole", "one"], ["cut"]),
        helper.make_node("Reshape", ["cut", "by_frame"], ["framed"]),
        helper.make_node("ReduceMean", ["framed"], ["level"], axes=[2], keepdims=1),
        helper.make_node("MatMul", ["level", "w_feat"], ["audio_features"]),
        helper.make_node("Abs", ["level"], ["mag"]),
        helper.make_node("Mul", ["mag", "thousand"], ["scaled"]),
        helper.make_node("Squeeze", ["scaled", "last"], ["flat"]),
        helper.make_node("Cast", ["flat"], ["audio_tokens"], to=i64),
        helper.make_node("ReduceMean", ["level"], ["mean"], axes=[1], keepdims=0),
        helper.make_node("MatMul", ["mean", "w_spk"], ["speaker_embeddings"]),
        helper.make_node("MatMul", ["level", "w_sf"], ["speaker_features"]),
    ], [V("audio_values", f32, [1, "s"])],
       [V("audio_features", f32, [1, "f", HIDDEN]), V("audio_tokens", i64, [1, "f"]),
        V("speaker_embeddings", f32, [1, 192]), V("speaker_features", f32, [1, "f", 80])],
       [ints("by_frame", [1, -1, FRAME]), ints("last", [2]), const("thousand", 1000.0),
        ints("one", [1]), ints("frame", [FRAME]), ints("zero_i", [0]),
        const("w_feat", rng.normal(0, 1, (1, HIDDEN))), const("w_spk", rng.normal(0, 1, (1, 192))), const("w_sf", rng.normal(0, 1, (1, 80)))])
    # token embedding: ids (and positions, exaggeration) -> embeddings.
    save("embed_tokens", [
        helper.make_node("Cast", ["input_ids"], ["idf"], to=f32),
        helper.make_node("Unsqueeze", ["idf", "axis"], ["col"]),
        helper.make_node("MatMul", ["col", "w_emb"], ["raw"]),
        helper.make_node("Sin", ["raw"], ["inputs_embeds"]),
    ], [V("input_ids", i64, [1, "n"]), V("position_ids", i64, [1, "n"]), V("exaggeration", f32, [1])],
       [V("inputs_embeds", f32, [1, "n", HIDDEN])], [ints("axis", [-1]), const("w_emb", rng.normal(0, 1, (1, HIDDEN)))])
    # language model: embeddings -> logits; the cache passes through unchanged.
    past = [f"past_key_values.{l}.{k}" for l in range(LAYERS_LM) for k in ("key", "value")]
    present = [f"present.{l}.{k}" for l in range(LAYERS_LM) for k in ("key", "value")]
    save("language_model_q4",
         [helper.make_node("MatMul", ["inputs_embeds", "w_a"], ["low"]), helper.make_node("MatMul", ["low", "w_b"], ["raw"]),
          helper.make_node("Add", ["raw", "special"], ["logits"])]
         + [helper.make_node("Identity", [p], [q]) for p, q in zip(past, present)],
         [V("inputs_embeds", f32, [1, "s", HIDDEN]), V("attention_mask", i64, [1, "t"])]
         + [V(p, f32, [1, HEADS_LM, "p", HD_LM]) for p in past],
         [V("logits", f32, [1, "s", VOCAB])] + [V(q, f32, [1, HEADS_LM, "p", HD_LM]) for q in present],
         [const("w_a", rng.normal(0, 0.05, (HIDDEN, 4))), const("w_b", rng.normal(0, 1, (4, VOCAB))),
          # the special tokens (start, stop, ...) are never picked: every take runs to its token budget
          const("special", np.concatenate([np.zeros(6561), np.full(VOCAB - 6561, -100.0)]))])
    # decoder: speech tokens -> 960 samples a token.
    save("conditional_decoder", [
        helper.make_node("Cast", ["speech_tokens"], ["tf"], to=f32),
        helper.make_node("Unsqueeze", ["tf", "axis"], ["col"]),
        helper.make_node("MatMul", ["col", "w_wave"], ["frames"]),
        helper.make_node("Sin", ["frames"], ["wave"]),
        helper.make_node("Reshape", ["wave", "flat"], ["waveform"]),
    ], [V("speech_tokens", i64, [1, "n"]), V("speaker_embeddings", f32, [1, 192]), V("speaker_features", f32, [1, "f", 80])],
       [V("waveform", f32, [1, "s"])], [ints("axis", [-1]), ints("flat", [1, -1]), const("w_wave", rng.normal(0, 0.01, (1, FRAME)))])
    sys.exit(0)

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
