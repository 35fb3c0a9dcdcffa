/*
 * Candidate panel rectangle carrying its edge score, uniformity and reason.
 */
using QSnapCraft.Interop;

namespace QSnapCraft.Capture;

internal readonly record struct PanelCandidate(PixelRect Bounds, double EdgeScore, double Uniformity, string Reason);
