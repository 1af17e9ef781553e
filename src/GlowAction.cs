/*
 * Enumerates three glow actions: none, keep-alive and revive.
 */
namespace GlowStickOnBodyRestored
{
	internal enum GlowAction
	{
		None,
		KeepAlive,
		Revive
	}
}
