#pragma warning disable

using System.Runtime.InteropServices;

namespace Tortarix.Native
{
    internal static unsafe partial class NativeVokiwi
    {
        private const string LibName = "Vokiwi";
        public const int AbiVersion = 1;

        public const double WholeTake = -1.0;

        public const uint CapRangeRender = 1u << 0;
        public const uint CapMultiChannel = 1u << 1;
        public const uint CapVocalDesign = 1u << 2;
        public const uint CapVoiceParams = 1u << 3;



        [LibraryImport(LibName, EntryPoint = "vk_abi_version")]
        internal static partial int AbiVersionOf();

        [LibraryImport(LibName, EntryPoint = "vk_destroy")]
        internal static partial void Destroy(
            nint engine);

        [LibraryImport(LibName, EntryPoint = "vk_set_take")]
        internal static partial VkResult SetTake(
            nint engine,
            float* samples,
            long numFrames,
            double sampleRate);

        [LibraryImport(LibName, EntryPoint = "vk_set_tempo")]
        internal static partial VkResult SetTempo(
            nint engine,
            double bpm);

        [LibraryImport(LibName, EntryPoint = "vk_analyze")]
        internal static partial VkResult Analyze(
            nint engine);

        [LibraryImport(LibName, EntryPoint = "vk_set_note_correction")]
        internal static partial VkResult SetNoteCorrection(
            nint engine,
            int index,
            float weight);

        [LibraryImport(LibName, EntryPoint = "vk_render")]
        internal static partial VkResult Render(
            nint engine,
            double startBeat,
            double lengthBeats);

        [LibraryImport(LibName, EntryPoint = "vk_cancel")]
        internal static partial void Cancel(
            nint engine);

        [LibraryImport(LibName, EntryPoint = "vk_create")]
        internal static partial VkResult Create(int abiVersion, out nint engine);

        [LibraryImport(LibName, EntryPoint = "vk_get_last_error")]
        internal static partial VkResult GetLastError(nint engine, [Out] byte[] dst, int capacity, out int length);

        [LibraryImport(LibName, EntryPoint = "vk_get_capabilities")]
        internal static partial VkResult GetCapabilities(nint engine, out uint flags);

        [LibraryImport(LibName, EntryPoint = "vk_set_params")]
        internal static partial VkResult SetParams(nint engine, in VkParams parameters);

        [LibraryImport(LibName, EntryPoint = "vk_get_notes")]
        internal static partial VkResult GetNotes(nint engine, [Out] VkNote[] dst, int capacity, out int count);

        [LibraryImport(LibName, EntryPoint = "vk_get_note_generation")]
        internal static partial VkResult GetNoteGeneration(nint engine, out uint generation);

        [LibraryImport(LibName, EntryPoint = "vk_set_notes")]
        internal static partial VkResult SetNotes(nint engine, [In] VkNote[] src, int count);

        [LibraryImport(LibName, EntryPoint = "vk_set_voices")]
        internal static partial VkResult SetVoices(nint engine, [In] VkVoice[] voices, int voiceCount, [In] VkCurvePoint[] points, int pointCount);

        [LibraryImport(LibName, EntryPoint = "vk_set_voices2")]
        internal static partial VkResult SetVoices2(nint engine, [In] VkVoice2[] voices, int voiceCount, uint voiceStructSize, [In] VkCurvePoint[] points, int pointCount);

        [LibraryImport(LibName, EntryPoint = "vk_get_render_info")]
        internal static partial VkResult GetRenderInfo(nint engine, out long numFrames, out int numChannels, out double sampleRate);

        [LibraryImport(LibName, EntryPoint = "vk_get_audio")]
        internal static partial VkResult GetAudio(nint engine, int channel, float* dst, long capacity, out long numFrames);
    }
}
