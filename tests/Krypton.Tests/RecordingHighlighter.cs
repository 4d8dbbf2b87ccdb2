/*
 * Stands in for the host's highlighter in tests. Calls that draw, clear, play or stop an
 * animation, or save a part image, are appended to public lists for a test to inspect afterwards.
 * The other members do nothing or return fixed values. The test sets the animation action, and
 * GetAnimationAction hands it back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CLRTools;
using Geometry;
using Krypton.Rules;

namespace Krypton.Tests
{
    /// <summary>The host's highlighter as a record of what the plug-in asked it to draw or clear.</summary>
    internal class RecordingHighlighter : IHighlighter
    {
        /// <summary>
        /// Each Highlight call appends its details and result type in call order, with duplicates
        /// kept.
        /// </summary>
        public readonly List<(HighlightDetails Details, VoxelResultType Type)> Highlights = new List<(HighlightDetails, VoxelResultType)>();
        /// <summary>
        /// Keeps only the first argument of each StopHighlighting call; the transaction arguments
        /// are dropped.
        /// </summary>
        public readonly List<bool> Stops = new List<bool>();
        /// <summary>
        /// Receives "Play" or "Stop" per call, ignoring the details passed to play.
        /// </summary>
        public readonly List<string> Animations = new List<string>();
        /// <summary>
        /// Receives "SaveImage" once per SaveFinishedPartImage call.
        /// </summary>
        public readonly List<string> PartView = new List<string>();

        /// <summary>The host's animation action, read back by the plug-in when it plays.</summary>
        public IAnimationAction AnimationAction { get; set; }

        public void Highlight(HighlightDetails aDetails, VoxelResultType aResultType) => Highlights.Add((aDetails, aResultType));
        public void StopHighlighting(bool aDestoryARKWindow, int aTransacting, bool bTransactionInProgress) => Stops.Add(aDestoryARKWindow);

        public void PlayAnimation(HighlightDetails aDetails) => Animations.Add("Play");
        public void PauseAnimation() { }
        public void StopAnimation() => Animations.Add("Stop");
        public void LoopAnimation(HighlightDetails aDetails, bool aPushed) { }
        public void ShowAnimationFrame(HighlightDetails aDetails, uint aFrame) { }
        /// <summary>
        /// Always null, and FPVAllowed is false, so no finished-part scene exists here.
        /// </summary>
        public UserControl CreateFinishedPartViewScene(HighlightDetails aDetails, bool aShow) => null;
        public bool FPVAllowed => false;
        public void ShowMaterialProperties() { }
        public void SaveFinishedPartImage() => PartView.Add("SaveImage");
        public void HighlightFinishedPartDefects(bool aShow) { }
        public void ShowFinishedPartEnvironment(bool aShow) { }
        /// <summary>
        /// Keeps no subscribers, so frame-change handlers never run.
        /// </summary>
        public event EventHandler<EventArgs<uint>> FrameChanged { add { } remove { } }
        public IAnimationAction GetAnimationAction() => AnimationAction;
        public void SetPostResultRotation(double aRotationAngle, Vertex aRotationVector, Vertex aRotationPoint) { }
    }
}
