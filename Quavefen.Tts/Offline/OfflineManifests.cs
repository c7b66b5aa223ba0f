/*
 * Holds the fixed download manifests for the engines that run without a GPU, as static PinnedModel
 * values. Each value is built from an id, a source repository, a 40-character revision, a license
 * name and the files to fetch. Each ModelFile gives a path under that revision, an exact byte size
 * and a hex digest of the content, so one pin names one exact set of bytes. QwenCloneEngine.Key
 * takes the first eight characters of Qwen3Clone's revision, so changing that revision also
 * changes that engine's model key. In Qwen3Clone, talker_prefill.onnx.data and
 * talker_decode.onnx.data list the same size and the same digest.
 */
namespace Quavefen.Tts.Offline;

using Quavefen.Tts.Models;

/// <summary>Pinned model manifests for the engines that run without a GPU.</summary>
public static class OfflineManifests
{
    // onnx-community/chatterbox-multilingual-ONNX @452d3f4, MIT.
    public static readonly PinnedModel Chatterbox = new(
        "chatterbox-ml",
        "onnx-community/chatterbox-multilingual-ONNX",
        "452d3f434aa592098f1eedac9099f33642ab2da5",
        "MIT",
        new ModelFile("onnx/speech_encoder.onnx", 1_184_608L, "8f1c8a0f89b77bf9cd5dd8f2e034eb2c79dc00fe70d41196b28c257643b00ccb"),
        new ModelFile("onnx/speech_encoder.onnx_data", 591_274_880L, "92f8f290fc9720e169bc2412c507209e20b03f6564bc3243739e25c56f7dfb8f"),
        new ModelFile("onnx/embed_tokens.onnx", 13_286L, "f785819ca4f6271262d5bb8971d62796c3a909e3b031982c113dbe83a4c3b854"),
        new ModelFile("onnx/embed_tokens.onnx_data", 68_390_912L, "2a15f7dd73b2ee47f6edf87740324011594b5a528ed6471ae55e327ed6cad68c"),
        new ModelFile("onnx/language_model_q4.onnx", 227_911L, "7f8cdca83b2493536cbf3acf421199808a3d68736f55f4eabd20ef8a99da4313"),
        new ModelFile("onnx/language_model_q4.onnx_data", 353_621_248L, "e79ab8784122a501718868b9631ff46e151c552d9b24e50f25d721f375e3526c"),
        new ModelFile("onnx/conditional_decoder.onnx", 6_350_448L, "1656d0d31332bae1854839959a3139300ebb67c178651dfa3f8c5fbfa5351351"),
        new ModelFile("onnx/conditional_decoder.onnx_data", 533_970_816L, "51d58345a272747665ec9d5bb61e01835258a940e321a288582ac4c18cf01b5a"));

    // Qwen3-TTS-12Hz-0.6B-Base-ONNX @6a297d9 — Apache-2.0, the license of the
    // upstream Qwen3-TTS-12Hz-0.6B-Base weights.
    public static readonly PinnedModel Qwen3Clone = new(
        "qwen3-tts-06b-base",
        "elbruno/Qwen3-TTS-12Hz-0.6B-Base-ONNX",
        "6a297d9641354ef0c16e63d329a93a6239bca0a2",
        "Apache-2.0",
        new ModelFile("code_predictor.onnx", 440_686_845L, "44c528d01c099b62e28ad98fe4d4480fd4290d2912b040d2fd275c259321faad"),
        new ModelFile("speaker_encoder.onnx", 412_751L, "c5fd5fce09385891913845335b58661672711d14230c1ba120ebd655ca85a48c"),
        new ModelFile("speaker_encoder.onnx.data", 35_454_976L, "dd33300f9d947b8a1dd9ec7379196c79656fd904bab2dc336ecfafba52cda3d8"),
        new ModelFile("talker_prefill.onnx", 4_625_020L, "79975996d51e3dc19a187afbe57c190a8a4d7e5d2d9c2ab5b64727726717bc05"),
        new ModelFile("talker_prefill.onnx.data", 1_774_452_736L, "4d8e742a81ab44ae09bbff72b728caeeaa9c3fb2bd50a0c0f0103d4a0909158b"),
        new ModelFile("talker_decode.onnx", 4_763_080L, "082ef0c7d195422f2a36c3a55f8f65be4acd286bd32e3afdfe3dc3a8def96424"),
        new ModelFile("talker_decode.onnx.data", 1_774_452_736L, "4d8e742a81ab44ae09bbff72b728caeeaa9c3fb2bd50a0c0f0103d4a0909158b"),
        new ModelFile("vocoder.onnx", 2_713_127L, "bea75666aeb6bd837ba0ad0344f2001513771faa6bad8d6b4cb387a6df242225"),
        new ModelFile("vocoder.onnx.data", 456_261_632L, "f4cd93d2b48b833a6aaca7d5a3c95dd99853baba565514cb91777e3ce3c4cc8d"),
        new ModelFile("embeddings/config.json", 1_165L, "142804a7ecd67aa95b2c4bc79b99303af12daf17583b41ac46ab9bd8b046cd75"),
        new ModelFile("embeddings/speaker_ids.json", 2L, "44136fa355b3678a1146ad16f7e8649e94fb4fc21fe77e8310c060f61caaff8a"),
        new ModelFile("embeddings/codec_head_weight.npy", 12_583_040L, "8b6158b68fe696c2cbda6210f71c52ca0a7edf350bbe04e2bb5964271a94760c"),
        new ModelFile("embeddings/talker_codec_embedding.npy", 12_583_040L, "47fa9e30f98b1528fc9b332d314f22a32fa33e187509a4d3537f8b2c31199e39"),
        new ModelFile("embeddings/text_embedding.npy", 1_244_659_840L, "e49a5ebb22075609520b91db99c33cf7590cefddc96d574a725a353ff0b1f480"),
        new ModelFile("embeddings/text_projection_fc1_bias.npy", 8_320L, "2ca292516e9574fa67e0174a49770051156246bb0679096f0514286091eea7c3"),
        new ModelFile("embeddings/text_projection_fc1_weight.npy", 16_777_344L, "94b62d00b306c5db843ac86dc135354889a2ce40d7adce79ae23f63c3d6acf19"),
        new ModelFile("embeddings/text_projection_fc2_bias.npy", 4_224L, "0725b7f7d0318f430723177d046eaf3b08c7a65d4a4a6dd264d61e574e66ff19"),
        new ModelFile("embeddings/text_projection_fc2_weight.npy", 8_388_736L, "d6d31d3bca45fee1d05612f3c9eb26e0c34587be52d2c34c208c79e6656f15a6"),
        new ModelFile("embeddings/cp_codec_embedding_0.npy", 8_388_736L, "2cf4b5d6f6fca977657bc82634eea275cd072036a6a16484febd41b5445abff1"),
        new ModelFile("embeddings/cp_codec_embedding_1.npy", 8_388_736L, "c8655ecd642f17d04a85ea37c2665205a8666843925227b25dc8c8bceb8015f5"),
        new ModelFile("embeddings/cp_codec_embedding_2.npy", 8_388_736L, "5436624853b3091bc1b88cf37a4d60af46346c508237d72e597bed561a5b2138"),
        new ModelFile("embeddings/cp_codec_embedding_3.npy", 8_388_736L, "1041b78ea5158c96cda4aae45bd21707a6fe8c92e6831715075d70d7b5b8e77a"),
        new ModelFile("embeddings/cp_codec_embedding_4.npy", 8_388_736L, "17af8770454ab26ca82f092d0d5a634680e4d14412d327fb8b6f94a57b256800"),
        new ModelFile("embeddings/cp_codec_embedding_5.npy", 8_388_736L, "b9abbf163b50ba0207e2196772c67b2e1025cf7f4fbe378c6a44123869253ad9"),
        new ModelFile("embeddings/cp_codec_embedding_6.npy", 8_388_736L, "1fb06414cb7d4edcd73142e79cbb4bd46f918517e5812b73345ade9535c6eafb"),
        new ModelFile("embeddings/cp_codec_embedding_7.npy", 8_388_736L, "08b8d7bd125d75ffa42f515153e66ade42cb16c2eea6ebe1935a2ac2509cbad0"),
        new ModelFile("embeddings/cp_codec_embedding_8.npy", 8_388_736L, "a2cf331bb3e2f2c0d44c91c55af045b9c975199331e4566a373b883ce04e9964"),
        new ModelFile("embeddings/cp_codec_embedding_9.npy", 8_388_736L, "389422edef8c0b6dbf6cdb48359a0274b11984c04668c004810866784dab2942"),
        new ModelFile("embeddings/cp_codec_embedding_10.npy", 8_388_736L, "bf17275629b464a4a38826beeb79b99e0e58cc02c530da2e572b9b7d9972fb2d"),
        new ModelFile("embeddings/cp_codec_embedding_11.npy", 8_388_736L, "dee4af40f34626a4951fba2b894120c8cf8293024ae068d1f2579f356c6e2284"),
        new ModelFile("embeddings/cp_codec_embedding_12.npy", 8_388_736L, "e307b70fbaddc6e7e48259b4e8c9417f24b155be9281205f38bbf40c64359951"),
        new ModelFile("embeddings/cp_codec_embedding_13.npy", 8_388_736L, "cc15bfc4290be77523f8f14c78b9b1710042b5d078291ee87038dfb7ecb3f185"),
        new ModelFile("embeddings/cp_codec_embedding_14.npy", 8_388_736L, "aa0de98365775e1cb968514595ff7e23936bea21c2bda6e5bab7e7052cdf97ba"),
        new ModelFile("tokenizer/merges.txt", 1_671_853L, "8831e4f1a044471340f7c0a83d7bd71306a5b867e95fd870f74d0c5308a904d5"),
        new ModelFile("tokenizer/vocab.json", 2_776_833L, "ca10d7e9fb3ed18575dd1e277a2579c16d108e32f27439684afa0e10b1440910"));

    // Qwen3-TTS-GGUF @b7ee2e8 — Q8_0 quants: the talker and the 12 Hz tokenizer.
    public static readonly PinnedModel Qwen3Gguf = new(
        "qwen3-tts-06b-base-gguf",
        "Serveurperso/Qwen3-TTS-GGUF",
        "b7ee2e8c7459c3bea99da23e3d178125a7d1713c",
        "Apache-2.0",
        new ModelFile("qwen-talker-0.6b-base-Q8_0.gguf", 992_615_488L, "d54dbaf10591421fa764ed630d764efa717ae40cd959bd48c66d4eb1af226426"),
        new ModelFile("qwen-tokenizer-12hz-Q8_0.gguf", 291_150_624L, "1883beeed99348fc35e23dd225e9082f93f6f8c109330a33d935baa8acdbfd94"));

    /// <summary>
    /// Shares the repository, revision and license with Qwen3Gguf, and also the tokenizer entry
    /// with the same path, size and digest. It differs only in its id and in the larger talker
    /// file. Its two files total 2,079,448,256 + 291,150,624 = 2,370,598,880 bytes. The same sum
    /// for Qwen3Gguf is 992,615,488 + 291,150,624 = 1,283,766,112 bytes.
    /// </summary>
    public static readonly PinnedModel Qwen3Gguf17 = new(
        "qwen3-tts-17b-base-gguf",
        "Serveurperso/Qwen3-TTS-GGUF",
        "b7ee2e8c7459c3bea99da23e3d178125a7d1713c",
        "Apache-2.0",
        new ModelFile("qwen-talker-1.7b-base-Q8_0.gguf", 2_079_448_256L, "4b9a33a236908dd9435a42f7a396e38038329d053b704342a6413c08544c4fda"),
        new ModelFile("qwen-tokenizer-12hz-Q8_0.gguf", 291_150_624L, "1883beeed99348fc35e23dd225e9082f93f6f8c109330a33d935baa8acdbfd94"));
}
