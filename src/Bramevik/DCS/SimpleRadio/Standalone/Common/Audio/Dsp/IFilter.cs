/*
 * Declares a contract that turns one float input into one float output.
 */
namespace Bramevik.DCS.SimpleRadio.Standalone.Common.Audio.Dsp;
internal interface IFilter { float Transform(float input); }
