/*
 * Moves a single ball through its lifecycle and draws it. Each frame, Simulate detects taps on the
 * ball, collects stars, advances the BallState machine and then runs SimulateSubBall. The states
 * cover waiting for a slot, rolling through the entry and exit tubes, sitting in a GameSlider
 * slot, switching, teleporting between warp slots, and free fall. InsertInSlot and RemoveFromSlot
 * keep the slot's Occupant and the ball's Container/ContainerSlotIndex pointing at each other, and
 * Tip uses them to move the ball to the slider row on the other side. The drawn ball sits at
 * SubBallPos, a wobbling copy tethered within 0.05 of the real position, lit darker the deeper it
 * sits in Z and overlaid with one additive glow sprite per directional light.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;
using PSSCommon;

namespace Tipper
{
    public class Ball : Actor
    {
        /// <summary>
        /// States come in pairs that hand over by timing: Switching waits for the ball to reach the
        /// slot's depth and then becomes Switching2, which waits on the slot animation; Teleporting
        /// shrinks the ball out of the source slot and becomes TeleportingIn, which grows it in the
        /// destination slot. OutTube hands over to LeftStage once the ball has dropped below its
        /// tube target.
        /// </summary>
        public enum BallState
        {
            InTube,
            EndOfTube,
            InContainer,
            QueuedForEntry,
            Freefall,
            OutTube,
            LeftStage,
            Teleporting,
            TeleportingIn,
            Switching,
            Switching2,
        }

        /// <summary>
        /// Shared by every ball. Freefall applies it as Y acceleration only when its magnitude
        /// exceeds 1.1, and FallOut adds sideways drift only when it is under 2.0. SimulateSubBall
        /// scales the tilt direction by it, so a negative value pulls the sub-ball along the tilt.
        /// </summary>
        public static float gravityStrength = -10.0f;

        /// <summary>
        /// Is -1 whenever Container is null. InsertInSlot sets it and RemoveFromSlot resets it, and
        /// code reading Container.Slots[ContainerSlotIndex] relies on the two agreeing.
        /// </summary>
        public int ContainerSlotIndex = -1;
        /// <summary>
        /// Starting in QueuedForEntry makes the first Simulate calls look for a free slot under the
        /// ball's current position.
        /// </summary>
        public BallState State = BallState.QueuedForEntry;

        /// <summary>
        /// Used as the ball's velocity in Freefall, InTube, OutTube and LeftStage. The tube states
        /// cap its length at 50.
        /// </summary>
        public Vector3 FallVelocity = Vector3.Zero;
        /// <summary>
        /// Read by InTube and OutTube as the point to move to; this class never assigns it.
        /// </summary>
        public Vector3 TubeTarget = Vector3.Zero;

        /// <summary>
        /// Drawn position of the ball. SimulateSubBall keeps it within 0.05 of the Matrix
        /// translation, and the lighting and render bounds are taken from it.
        /// </summary>
        public Vector3 SubBallPos = Vector3.Zero;
        /// <summary>
        /// Besides the tilt gravity, Tip and a failed teleport add kicks to it so the ball visibly
        /// wobbles in its slot.
        /// </summary>
        protected Vector3 SubBallVel = Vector3.Zero;
        /// <summary>
        /// Backing field for SubBallMatrix; writing through the property is what queues a redraw.
        /// </summary>
        protected Matrix4 InternalSubBallMatrix = Matrix4.Identity;

        /// <summary>
        /// Blend weights used by UpdateSlotPos: 1 snaps to the slot, smaller values ease toward it.
        /// Simulate ramps only BallLerpXY back up to 1; this class only ever assigns BallLerpZ.
        /// </summary>
        protected float BallLerpXY = 1.0f;
        protected float BallLerpZ = 1.0f;

#region Touch Management
        /// <summary>
        /// Holds only the first touch that lands on the ball until that touch is released.
        /// </summary>
        private TouchManager.Touch DraggingTouch = null;
        /// <summary>
        /// Seconds the touch has been held. It is forced to 999 once the finger moves more than 10,
        /// so a drag can never count as a tap.
        /// </summary>
        private float TapBallDetect;
#endregion

        /// <summary>
        /// Adds 1000 to the inherited sort key rather than computing a fresh one.
        /// </summary>
        public override void UpdateRenderSortKey()
        {
            base.RenderSortKey += 1000.0f;
        }

        /// <summary>
        /// Order matters: tap detection and star checks use the position from the previous frame,
        /// the state machine then moves Matrix, and SimulateSubBall runs last so the drawn ball
        /// follows the new position.
        /// </summary>
        public override void Simulate()
        {
            base.Simulate();

            if (DraggingTouch != null)
            {
                if (!DraggingTouch.Active)
                {
                    // A tap is a release within 0.2 s that moved less than 10 from where it
                    // started. For example, held 0.15 s and moved 4, it tips the ball if TapBall
                    // is enabled in the current tip control mode.
                    if (TapBallDetect < 0.2f)
                    {
                        var dragDist = (DraggingTouch.InitialPosition - DraggingTouch.LastPosition).Length();
                        if (dragDist < 10 && (GameState.Current.TipControlMode & GameData.TipControlType.TapBall) != 0)
                        {
                            if (HSScene.GetActiveScene() is GameScene)
                            {
                                ((GameScene)HSScene.GetActiveScene()).Tip(GameData.TipControlType.TapBall);
                            }
                        }
                    }
                    // Clearing the touch on release lets NotifyInitialTouch accept the next one.
                    DraggingTouch = null;
                }
                else
                {
                    TapBallDetect += Time.FrameTime;
                    var dragDist = (DraggingTouch.Position - DraggingTouch.InitialPosition).Length();
                    if (dragDist > 10.0f)
                    {
                        TapBallDetect = 999.0f;
                    }
                }
            }

            // Dropping the reference once the sound ends lets SimulateSubBall's rattleSound ==
            // null check start a new wobble sound.
            if (rattleSound != null && !rattleSound.IsPlaying())
            {
                rattleSound = null;
            }

            // Bombs never collect stars, and stars are also not collected while the ball's slider
            // is being dragged.
            if (!(this is Bomb) && Container != null && !Container.IsBeingDragged())
            {
                CheckForStarCollection();
            }

            switch (State)
            {
                case BallState.TeleportingIn:
                {
                    // Redraws every frame because GetRenderScaleFactor grows the ball from the
                    // slot's AnimTime.
                    QueueRedraw();
                    // Finishes once the destination slot's AnimTime has run down to 0, or at once
                    // if the ball has lost its container.
                    if (Container == null || Container.Slots[ContainerSlotIndex].AnimTime <= 0.0f)
                    {
                        State = BallState.InContainer;
                    }
                    break;
                }
                case BallState.Teleporting:
                {
                    QueueRedraw();
                    // Without a container or destination there is nothing to teleport to, so the
                    // ball simply settles back in place.
                    if (Container == null || TeleportDestSlider == null)
                    {
                        State = BallState.InContainer;
                    }
                    else
                    {
                        // InsertInSlot set AnimTime to 1.0. Waiting until it drops below 0.5
                        // matches GetRenderScaleFactor, which has shrunk the ball to zero size by
                        // then.
                        if (Container.Slots[ContainerSlotIndex].AnimTime < 0.5f && TeleportDestSlider != null)
                        {
                            // Triggering is disabled so the destination warp slot does not
                            // immediately send the ball back.
                            if (InsertInSlot(TeleportDestSlider, TeleportDestSlot, false))
                            {
                                State = BallState.TeleportingIn;
                                // Container is now the destination slider, so the ball snaps to
                                // that slider's origin plus one AxisX step per slot index. Setting
                                // both lerps to 1 stops UpdateSlotPos from easing in from the old
                                // location.
                                var pos = Container.Matrix.AxisW + Container.Matrix.AxisX * (float)ContainerSlotIndex;
                                var mat = Matrix;
                                mat.AxisW = pos;
                                SubBallMatrix = mat;
                                BallLerpXY = BallLerpZ = 1.0f;
                                Matrix = mat;
                                SubBallPos = Matrix.AxisW;
                                Assets.Common.TeleportSoundIn.PlayOneShot();
                            }
                            else
                            {
                                // The destination was closed or occupied, so the ball stays in its
                                // source slot with a random sideways kick of up to ±5 and a push
                                // of 10 in Z toward the other row.
                                State = BallState.InContainer;
                                var offsetDir = (float)HSSystem.GenericPRNG.NextDouble() - 0.5f;
                                if (Container.InFront)
                                {
                                    SubBallVel += (new Vector3(offsetDir, 0, -1)) * 10;
                                }
                                else
                                {
                                    SubBallVel += (new Vector3(offsetDir, 0, 1)) * 10;
                                }
                            }
                            // Cleared either way, so the check runs only once per teleport.
                            TeleportDestSlider = null;
                        }
                    }
                    break;
                }
                case BallState.Switching2:
                {
                    if (Container == null)
                    {
                        State = BallState.InContainer;
                    }
                    else
                    {
                        // Toggles the doors only after the slot animation started by
                        // ToggleSwitchState has fallen below 0.2.
                        if (Container.Slots[ContainerSlotIndex].AnimTime < 0.2f)
                        {
                            Container.ToggleSwitchStateDoors();
                            State = BallState.InContainer;
                        }
                    }
                    break;
                }
                case BallState.Switching:
                {
                    if (Container == null)
                    {
                        State = BallState.InContainer;
                    }
                    else
                    {
                        // Waits until the Z easing from InsertInSlot has brought the ball within
                        // 0.1 of the slider's depth, so the switch fires as the ball arrives
                        // rather than when it is assigned.
                        if (Math.Abs(Matrix.AxisW.Z - Container.Matrix.AxisW.Z) < 0.1f)
                        {
                            Assets.Common.SwitchSound.PlayOneShot();
                            Container.ToggleSwitchState();
                            State = BallState.Switching2;
                        }
                    }
                    break;
                }
                // Scans every slider for a slot under the ball. Any open, empty slot becomes the
                // candidate, and later ones overwrite earlier ones. A front slider ends the scan:
                // its free slot wins at once, while a blocked slot covering the point cancels any
                // candidate. In that case the ball stays queued and retries next frame.
                case BallState.QueuedForEntry:
                {
                    GameSlider bestSlider = null;
                    int bestSlider_slot = -1;
                    var posXY = Matrix.ColumnW.Xyz;

                    foreach (var entity in World.AllEntities)
                    {
                        if (entity is GameSlider)
                        {
                            var slider = entity as GameSlider;
                            int slot = slider.GetSlotForPoint(ref posXY);
                            if (slot >= 0)
                            {
                                if (slider.Slots[slot].Open && slider.Slots[slot].Occupant == null)
                                {
                                    bestSlider = slider;
                                    bestSlider_slot = slot;
                                    if (slider.InFront)
                                    {
                                        break;
                                    }
                                }
                                else if (slider.InFront)
                                {
                                    bestSlider = null;
                                    break;
                                }
                            }
                        }
                    }

                    if (bestSlider != null)
                    {
                        // Triggering is allowed, so dropping straight into a switch or warp slot
                        // starts Switching or Teleporting.
                        InsertInSlot(bestSlider, bestSlider_slot);
                        if (Assets.Level.Theme == "Underwater")
                        {
                            bestSlider.PlaySound(GameSlider.SliderSounds.BallDrop);
                        }
                        // Easing of 0.4 in XY and 0.2 in Z makes the ball glide from its entry
                        // point into the slot.
                        BallLerpXY = 0.4f;
                        BallLerpZ = 0.2f;

                        bestSlider.UpdateMoveCount();
                    }
                    break;
                }
                // Moves toward TubeTarget, falling under gravity of 5 while the target is still
                // below and then rolling toward it.
                case BallState.InTube:
                {
                    var mat = Matrix;
                    var pos = mat.ColumnW.Xyz;
	                var disp = TubeTarget - pos;
                    var distance = disp.Length();

	                // Done when within 0.1 of the target or when the target lies at a larger Z
	                // than the ball.
	                if (distance < 0.1f || disp.Z > 0.0f)
                    {
                        mat.ColumnW = new Vector4(TubeTarget, 1.0f);
                        FallVelocity = Vector3.Zero;
                        State = BallState.EndOfTube;
                    }
                    else
                    {
                        if (disp.Y < 0.0f)
                        {
                            FallVelocity += new Vector3(0, -5.0f, 0) * Time.FrameTime;
                            // The roll sound starts only in the last 2 units above the target, and
                            // only if no rattle is still playing. A level-specific sound is used
                            // when the level has one.
                            if (disp.Y > -2.0f)
                            {
                                if (rattleSound == null || !rattleSound.IsPlaying())
                                {
                                    if (Assets.Level.BallEntryExitTubeRoll != null)
                                    {
                                        rattleSound = Assets.Level.BallEntryExitTubeRoll.PlayOneShot();
                                    }
                                    else
                                    {
                                        rattleSound = Assets.Common.BallEntryExitTubeRoll.PlayOneShot();
                                    }
                                }
                            }
                        }
                        else
                        {
                            mat.AxisW = new Vector3(mat.AxisW.X, TubeTarget.Y, mat.AxisW.Z);
                            // Turns downward speed into Z speed at a quarter of its size. For
                            // example, a velocity of (0,-8,0) on reaching the target height
                            // becomes (0,0,-2).
                            if (FallVelocity.Y < 0.0f)
                            {
                                FallVelocity = new Vector3(FallVelocity.X, 0, FallVelocity.Y * 0.25f);
                            }
                            FallVelocity += disp.Normalize() * 5.0f * Time.FrameTime;
                        }

                        // Caps speed at 50 so one long frame cannot throw the ball far past the
                        // target.
                        if (FallVelocity.Length() > 50.0f) 
                        {
                            FallVelocity = FallVelocity.Normalize() * 50.0f;
                        }

                        pos += FallVelocity * Time.FrameTime;

                        var newDisp = TubeTarget - pos;
                        // If this step crossed the target, the old and new displacements point in
                        // opposite directions (dot product ≤ 0), and the ball is snapped onto the
                        // target.
                        if (disp.Dot(newDisp) <= 0)
                        {
                            // reached target
                            pos = TubeTarget;
                        }

                        mat.ColumnW = new Vector4(pos, 1);
                        Matrix = mat;
                    }
                    break;
                }
                case BallState.OutTube:
                {
                    var mat = Matrix;
                    var pos = mat.ColumnW.Xyz;
                    var disp = TubeTarget - pos;

                    // The target ends up more than 1 above the ball once the ball has fallen below
                    // it. At that point the ball leaves the stage and its exit-tube path is built.
                    if (disp.Y > 1.0f)
                    {
                        State = BallState.LeftStage;

                        // firstCorner suppresses the corner sound for the first bend only.
                        firstCorner = true;
                        // A fixed chain of nodes: straight runs carry a TubeDir, and bends carry a
                        // BlockPin that the ball rolls around. The path starts at (5,-4,-2)
                        // heading down, zig-zags between x = 4.5 and x = 0.5, and ends at
                        // (0,-9,-2). Nodes whose BlockPin has a squared length under 0.1 are
                        // treated as straight runs by LeftStage.
                        firstExitTube = new ExitTube ();
                        currentExitTube = firstExitTube;
                        currentExitTube.Matrix = Matrix4.Translation (5, -4, -2);
                        currentExitTube.TargetPos = new Vector3 (5, -4.5f, -2);
                        currentExitTube.TargetDir = new Vector3 (0, -1, 0);
                        currentExitTube.TubeDir = new Vector3 (0, -1, 0);
                        var et = new ExitTube ();
                        currentExitTube.NextTube = et;
                        et.BlockPin = new Vector3 (4.5f, -4.5f, -2);
                        et.TargetPos = new Vector3 (4.5f, -5,-2);
                        et.TargetDir = new Vector3 (-1, 0, 0);
                        var et1 = new ExitTube ();
                        et.NextTube = et1;
                        et1.TargetPos = new Vector3 (.5f, -5,-2);
                        et1.TubeDir = new Vector3 (-1, 0, 0);
                        et1.TargetDir = new Vector3 (-1, 0, 0);
                        var et2 = new ExitTube ();
                        et1.NextTube = et2;
                        et2.BlockPin = new Vector3 (.5f, -5.5f, -2);
                        et2.TargetPos = new Vector3 (.5f, -7,-2);
                        et2.TargetDir = new Vector3 (1, 0, 0);
                        var et3 = new ExitTube ();
                        et2.NextTube = et3;
                        et3.TargetPos = new Vector3 (4.5f, -6,-2);
                        et3.TubeDir = new Vector3 (1, 0, 0);
                        et3.TargetDir = new Vector3 (1, 0, 0);
                        var et4 = new ExitTube ();
                        et3.NextTube = et4;
                        et4.BlockPin = new Vector3 (4.5f, -6.5f, -2);
                        et4.TargetPos = new Vector3 (4.5f, -7, -2);
                        et4.TargetDir = new Vector3 (-1, 0, 0);
                        var et5 = new ExitTube ();
                        et4.NextTube = et5;
                        et5.TargetPos = new Vector3 (.5f, -7, -2);
                        et5.TubeDir = new Vector3 (-1, 0, 0);
                        et5.TargetDir = new Vector3 (-1, 0, 0);
                        var et6 = new ExitTube ();
                        et5.NextTube = et6;
                        et6.BlockPin = new Vector3 (.5f, -7.5f, -2);
                        et6.TargetPos = new Vector3 (.5f, -7.4f, -2);
                        et6.TargetDir = new Vector3 (0, -1, 0);
                        var et7 = new ExitTube ();
                        et6.NextTube = et7;
                        et7.TargetPos = new Vector3 (0, -9, -2);
                        et7.TubeDir = new Vector3 (0, -1, 0);
                        et7.TargetDir = new Vector3 (0, -1, 0);
                        // Fills in PrevTube links so LeftStage can also roll the ball back up the
                        // chain.
                        var current = currentExitTube;
                        while (current != null && current.NextTube != null) {
                            current.NextTube.PrevTube = current;
                            current = current.NextTube;
                        }
                    }
                    else
                    {
                        // While more than 0.1 from the target in the XZ plane, the ball
                        // accelerates at 10 toward it. Once above it, the ball drops straight
                        // down.
                        if (disp.Xz.Length() > 0.1f)
                        {
                            mat.AxisW = new Vector3(mat.AxisW.X, TubeTarget.Y, mat.AxisW.Z);
                            FallVelocity += disp.Normalize() * 10.0f * Time.FrameTime;

                            var newPos = pos + FallVelocity * Time.FrameTime;
                            var newDisp = TubeTarget - newPos;
                            // On overshoot the velocity is zeroed as well, so the move below
                            // leaves the ball exactly on the target.
                            if (disp.Dot(newDisp) <= 0)
                            {
                                // reached target
                                pos = TubeTarget;
                                FallVelocity = Vector3.Zero;
                            }

                            // The roll sound plays only within 1.5 of the target in XZ.
                            if (disp.Xz.Length() < 1.5f)
                            {
                                if (rattleSound == null || !rattleSound.IsPlaying())
                                {
                                    if (Assets.Level.BallEntryExitTubeRoll != null)
                                    {
                                        rattleSound = Assets.Level.BallEntryExitTubeRoll.PlayOneShot();
                                    }
                                    else
                                    {
                                        rattleSound = Assets.Common.BallEntryExitTubeRoll.PlayOneShot();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Horizontal velocity is dropped so the ball falls straight down the
                            // tube at 10 per second squared.
                            FallVelocity.X = 0;
                            FallVelocity.Z = 0;
                            FallVelocity += new Vector3(0, -10.0f, 0) * Time.FrameTime;

                            if (RollSFX2 == null || !RollSFX2.IsPlaying())
                            {
                                RollSFX2 = Assets.Common.BallTubeRoll.PlayOneShot();
                            }
                        }

                        if (FallVelocity.Length() > 50.0f)
                        {
                            FallVelocity = FallVelocity.Normalize() * 50.0f;
                        }

                        pos += FallVelocity * Time.FrameTime;

                        mat.ColumnW = new Vector4(pos, 1);
                        Matrix = mat;
                    }
                    break;
                }
                case BallState.LeftStage:
                {
                    // Once the last node is passed, currentExitTube is null and the ball stops
                    // being moved.
                    if (currentExitTube != null)
                    {
                        var mat = Matrix;
                        var pos = mat.ColumnW.Xyz;

                        var disp = currentExitTube.TargetPos - pos;
                        // Within 0.01 of the current node's target, the ball moves on to the next
                        // node before steering.
                        if (disp.Length() < 0.01f) {
                            pos = currentExitTube.TargetPos;
                            currentExitTube = currentExitTube.NextTube;
                            if (currentExitTube == null) {
                                break;
                            }
                            disp = currentExitTube.TargetPos - pos;
                        }
                        disp = disp.Normalize ();

                        // Tilt takes over from straight down only when it is strong enough
                        // (squared length over 0.1) and points downward. Its Z part is reduced to
                        // a tenth. The Left and Right buttons override it with a 45° diagonal.
                        var wishDir = Motion.GetData(0).Acceleration;
                        var currentDir = -Vector3.UnitY;
                        wishDir.Z *= 0.1f;
                        if (wishDir.LengthSquared() > 0.1f && Vector3.Dot(wishDir, Vector3.UnitY) < 0)
                        {
                            currentDir = wishDir.Normalize();
                        }
                        if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Left)) {
                            currentDir = new Vector3 (1, -1, 0).Normalize ();
                        }
                        if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Right)) {
                            currentDir = new Vector3 (-1, -1, 0).Normalize ();
                        }
                        // The two minus signs cancel, so the ball accelerates at 10 along
                        // currentDir.
                        FallVelocity += -10.0f * -currentDir * Time.FrameTime;
                        if (FallVelocity.Length() > 50.0f) 
                        {
                            FallVelocity = FallVelocity.Normalize() * 50.0f;
                        }
                        // Drag is scaled to 60 fps frames. The second term grows with the square
                        // of speed and dominates: at speed 10 it removes about 10% of the velocity
                        // per 60 fps frame, while the first term removes 0.1%.
                        FallVelocity -= FallVelocity * 0.0001f * FallVelocity.Length() * (Time.FrameTime * 60);
                        FallVelocity -= FallVelocity * 0.001f * FallVelocity.LengthSquared() * (Time.FrameTime * 60);
                        pos += FallVelocity *Time.FrameTime;

                        // On a straight run, push is perpendicular to the tube in XY. The ball's
                        // sideways offset from the centre line is clamped to ±0.07, and velocity
                        // is reduced to its component along the tube, so the ball slides along the
                        // tube.
                        if (currentExitTube.BlockPin.LengthSquared () < 0.1f) {
                            var push = new Vector3 (currentExitTube.TubeDir.Y, -currentExitTube.TubeDir.X, 0);
                            if (Vector3.Dot (pos - currentExitTube.TargetPos, push) > 0.07f) {
                                pos = currentExitTube.TargetPos + currentExitTube.TubeDir * Vector3.Dot (pos - currentExitTube.TargetPos, currentExitTube.TubeDir) + push * 0.07f;

                                // The rolling sound is used only on horizontal runs, where
                                // TubeDir.Y is 0.
                                if (currentExitTube.TubeDir.Y == 0) {
                                    if (RollSFX == null || !RollSFX.IsPlaying()) {
                                        RollSFX = Assets.Common.BallTubeRoll.PlayOneShot();
									}
                                }

                                FallVelocity = Vector3.Dot(FallVelocity, currentExitTube.TubeDir) * currentExitTube.TubeDir;
                            }
                            if (Vector3.Dot(pos - currentExitTube.TargetPos, push) < -0.07f) {
                                pos = currentExitTube.TargetPos + currentExitTube.TubeDir * Vector3.Dot (pos - currentExitTube.TargetPos, currentExitTube.TubeDir) - push * 0.07f;
 
								if (currentExitTube.TubeDir.Y == 0) {
									if (RollSFX == null || !RollSFX.IsPlaying()) {
                                        RollSFX = Assets.Common.BallTubeRoll.PlayOneShot();
                                    }
                                }

								FallVelocity = Vector3.Dot(FallVelocity, currentExitTube.TubeDir) * currentExitTube.TubeDir;
							}
                        } else {
                            // At a bend the ball is kept in a ring around the pin, 0.43 to 0.57
                            // from it, and any radial velocity is removed so it curves around the
                            // pin.
                            var odisp = pos - currentExitTube.BlockPin;
                            if (odisp.Xy.Length() < 0.43f) {
                                var bisecDir = (pos - currentExitTube.BlockPin).Normalize();
                                FallVelocity -= Vector3.Dot (FallVelocity, bisecDir) * bisecDir;
                                pos = currentExitTube.BlockPin + bisecDir * 0.43f;
                            }
                            if ((pos - currentExitTube.BlockPin).Length() > 0.57f) {
                                var bisecDir = (pos - currentExitTube.BlockPin).Normalize();
                                FallVelocity -= Vector3.Dot (FallVelocity, bisecDir) * bisecDir;
                                pos = currentExitTube.BlockPin + bisecDir * 0.57f;
                            }
                        }

                        var disp2 = currentExitTube.TargetPos - pos ; 
                        // The ball moves on once it is past this node's target along TargetDir,
                        // and, at a bend, below the pin. The corner sound then plays on entering a
                        // bend, except the first one.
                        if (Vector3.Dot (disp2, currentExitTube.TargetDir) <= 0 && (currentExitTube.BlockPin.LengthSquared () < 0.1f || pos.Y < currentExitTube.BlockPin.Y)) {
                            currentExitTube = currentExitTube.NextTube;
                            if (currentExitTube != null && currentExitTube.BlockPin.LengthSquared () > 0.1f) {
                                if (firstCorner) {
                                    firstCorner = false;
								} else {
                                    RollSFX2 = Assets.Common.BallTubeCorner.PlayOneShot();
                                }
                            }
                            // Dropping the references lets the roll sounds start again on the new
                            // segment.
                            RollSFX2 = null;
                            RollSFX = null;
                        } else if (currentExitTube.PrevTube != null) {
                            disp2 = currentExitTube.PrevTube.TargetPos - pos;
                            if (Vector3.Dot (disp2, currentExitTube.PrevTube.TargetDir) >= 0) {
                                if (currentExitTube.BlockPin.LengthSquared () < 0.1f || pos.Y > currentExitTube.BlockPin.Y) {
                                    currentExitTube = currentExitTube.PrevTube;
                                    if (currentExitTube != null && currentExitTube.BlockPin.LengthSquared () > 0.1f) {
                                        RollSFX2 = Assets.Common.BallTubeCorner.PlayOneShot();
                                    }
                                    RollSFX2 = null;
                                    RollSFX = null;
                                }
                            }
                        }

                        mat.ColumnW = new Vector4(pos, 1);
                        Matrix = mat;

					}
                    break;
                }
                case BallState.Freefall:
                {
                    var mat = Matrix;
                    // Position is advanced with the old velocity before gravity is added.
                    mat.ColumnW += new Vector4(FallVelocity, 0) * Time.FrameTime;
                    Matrix = mat;

                    if (Math.Abs(gravityStrength) > 1.1f)
                    {
                        FallVelocity += new Vector3(0, gravityStrength, 0) * Time.FrameTime;
                    }
                    else if (Matrix.AxisW.Z < -2.0f)
                    {
                        FallVelocity += new Vector3(0.2f, -0.25f, 0) * Time.FrameTime;
                    }

                    break;
                }
            }

            // Recovers the XY easing at 2 per second. For example, from 0.2 it reaches 1 after 0.4
            // s.
            if (BallLerpXY < 1.0f)
            {
                BallLerpXY = Math.Min(BallLerpXY + 2.0f * Time.FrameTime, 1.0f);
            }

            SimulateSubBall();
        }

        /// <summary>
        /// Needs Container to be set, which the caller checks. A star is collected when it lies
        /// within 0.5 of the ball along the slider's X axis and within 0.1 along its Y axis.
        /// </summary>
        public void CheckForStarCollection()
        {
            foreach (var entity in World.EntitiesByLayer[(int)Layers.Foreground])
            {
                Star star = entity as Star;
                if (star != null && star.CanBeCollected())
                {
                    var disp = star.Matrix.AxisW - Matrix.AxisW;

                    var aheadness = Container.Matrix.AxisX.Dot(disp);
                    var upness = Container.Matrix.AxisY.Dot(disp);
                    var side_dist = (star.Matrix.AxisW.Xy - Matrix.AxisW.Xy).LengthSquared();
                    if (Math.Abs(aheadness) < 0.5f && Math.Abs(upness) < 0.1f)
                    {
                        // Once collected, the star is reported to the active scene, but only if
                        // that scene is a GameScene.
                        star.CollectedBy(this);
                        var currentScene = HSScene.GetActiveScene() as GameScene;
                        if (currentScene != null)
                        {
                            currentScene.StarCollected(star);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the drawn ball like a marble rattling in its slot. It feels tilt gravity and drag,
        /// is tethered to the real position and bounces off barriers in the same row, and redraws
        /// only when it has moved noticeably.
        /// </summary>
        private void SimulateSubBall()
        {
            var oldPosition = SubBallMatrix.AxisW;
            float oldSpeed = SubBallVel.LengthSquared();
            // Same tilt rule as LeftStage. With gravityStrength at -10 and no tilt, the sub-ball
            // accelerates 10 straight down.
            var accelDir = Motion.GetData(0).Acceleration;
            var currentDir = -Vector3.UnitY;
            accelDir.Z *= 0.1f;
            if (accelDir.LengthSquared() > 0.1f && Vector3.Dot(accelDir, Vector3.UnitY) < 0)
            {
                currentDir = accelDir.Normalize();
            }
            SubBallVel += gravityStrength * -currentDir * Time.FrameTime;
            SubBallPos += SubBallVel * Time.FrameTime;

            // airDrag is the fraction of velocity kept per 1/30 s, and the power rescales it to
            // the actual frame time. At 60 fps the exponent is 0.5, giving about 0.894 per frame
            // and 0.8 over two frames. Underwater levels use 0.7 and Space levels 0.94.
            float airDrag = 0.8f;
            if (Assets.Level.Theme == "Underwater")
            {
                airDrag = 0.7f;
            }
            if (Assets.Level.Theme == "Space")
            {
                airDrag = 0.94f;
            }

            // Intentionally accurate for 30 fps.
            SubBallVel *= (float)Math.Pow(airDrag, Time.FrameTime / (1.0 / 30.0));

            // Speeds below 0.01 are zeroed so the ball comes fully to rest.
            if (SubBallVel.LengthSquared() < 0.0001f)
            {
                SubBallVel = Vector3.Zero;
            }

            var realPos = Matrix.ColumnW.Xyz;
            // Push down to bring within in 0.05f ofr2 pos

            var disp = SubBallPos - realPos;
            // The displacement is normalised only when it has a usable length, so a sub-ball
            // sitting on the real position does not divide by zero.
            var len = disp.Length();
            if (Math.Abs(len) > 0.00001f)
            {
                disp *= 1 / len;
            }

            var maxDist = 0.050000012f;
            // Beyond 0.05 the sub-ball is pulled back onto the limit and its velocity along the
            // tether is removed. A hit faster than 0.6 (old speed squared over 0.36) while seated
            // in a slot starts a wobble sound, or a mine-roll sound for bombs.
            if (len > maxDist)
            {
                SubBallPos = realPos + disp * maxDist;
                if (oldSpeed > 0.36f && rattleSound == null && State == BallState.InContainer && Container != null)
                {
                    if (this is Bomb)
                    {
                        rattleSound = Container.PlaySound(GameSlider.SliderSounds.MineRoll);
                    }
                    else
                    {
                        rattleSound = Container.PlaySound(GameSlider.SliderSounds.BallWobble);
                    }
                }
                SubBallVel -= disp.Normalize() * SubBallVel.Dot(disp.Normalize()) * 1.0f;
            }

            foreach (var entity in World.AllEntities)
            {
                if (entity is Barrier)
                {
                    var barrier = (Barrier)entity;

                    // Only barriers in the same row as the ball's slider count, so a ball without
                    // a container ignores barriers.
                    if (Container != null && Container.InFront == barrier.InFront)
                    {
                        var bd = barrier.Matrix.AxisW - Matrix.AxisW;
                        var fwd = bd.Dot(barrier.Matrix.AxisX); // distance along fwd axis
                        var up = bd.Dot(barrier.Matrix.AxisY);

                        // fwd and up use the real position to decide which side of the barrier the
                        // ball is on and whether it is level with it (within 0.5). The sub-ball's
                        // distance fwd2 decides contact.
                        if (Math.Abs(up) < 0.5f)
                        {
                            var bd2 = barrier.Matrix.AxisW - SubBallPos;
                            var fwd2 = bd2.Dot(barrier.Matrix.AxisX); // distance along fwd axis
                            var up2 = bd2.Dot(barrier.Matrix.AxisY);

                            // The sub-ball is pushed back to 0.325 from the barrier. Velocity into
                            // the barrier is reversed at 20% strength: subtracting 1.2 times that
                            // component leaves -0.2 of it. For example, fwd2 = 0.3 shifts the ball
                            // 0.025 away. The 1 or -1 passed to HitByBall gives the side that was
                            // hit.
                            if (fwd > 0 && fwd2 < 0.325f)
                            {
                                barrier.HitByBall(1, this);
                                SubBallPos += barrier.Matrix.AxisX * (fwd2 - 0.325f);

                                if (SubBallVel.Dot(barrier.Matrix.AxisX) > 0)
                                {
                                    SubBallVel -= 1.2f * barrier.Matrix.AxisX * (SubBallVel.Dot(barrier.Matrix.AxisX));
                                }
                            }
                            else if (fwd < 0 && fwd2 > -0.325f)
                            {
                                barrier.HitByBall(-1, this);
                                SubBallPos += barrier.Matrix.AxisX * (fwd2 + 0.325f);
                                if (SubBallVel.Dot(barrier.Matrix.AxisX) < 0)
                                {
                                    SubBallVel -= 1.2f * barrier.Matrix.AxisX * (SubBallVel.Dot(barrier.Matrix.AxisX));
                                }
                            }
                        }
                    }
                }
            }

            // While queued or in the exit tubes, the sub-ball is pinned to the real position so it
            // does not wobble.
            if (State == BallState.QueuedForEntry || State == BallState.LeftStage)
            {
                SubBallPos = Matrix.ColumnW.Xyz;
                SubBallVel = Vector3.Zero;
            }

            // Updating only after a move of over 0.01 keeps SubBallMatrix from queueing a redraw
            // for tiny jitters.
            if ((oldPosition - SubBallPos).LengthSquared() > 0.0001f)
            {
                var mat = SubBallMatrix;
                mat.AxisW = SubBallPos;
                SubBallMatrix = mat;
            }
        }

        /// <summary>
        /// Scales the blue, green and red bytes by l and keeps the top byte. For example,
        /// 0xFF804020 at 0.5 gives 0xFF402010. Callers here pass 0.3 to 1, which keeps each product
        /// within a byte.
        /// </summary>
        public static uint ModulateU32Light(uint col, float l)
        {
            uint b = (col) & 0xFF;
            b = (uint)((float)b * l) & 0xFF;

            uint g = (col >> 8) & 0xFF;
            g = (uint)((float)g * l) & 0xFF;

            uint r = (col >> 16) & 0xFF;
            r = (uint)((float)r * l) & 0xFF;

            return (col & 0xFF000000) | b | (g << 8) | (r << 16);
        }

        public float GetLightLevel()
        {
            // A full 1 at Z = 0 or above, falling linearly to 0 at Z = -2. For example, Z = -1
            // gives 0.5.
            return Math.Max(0, Math.Min(1, 1 + Matrix.AxisW.Z * 0.5f));
        }

        public LightManager.LightSetup GetModifiedLightSetup()
        {
            // Light is sampled where the ball is drawn, not at its real position.
            var lightSetup = LightManager.GetLightSetup(World, SubBallPos);

            // Scales the lights between 30% and 100%, so a ball in the back row at Z = -2 is drawn
            // at 30% light.
            var mod = (GetLightLevel () * 0.7f + 0.3f) ;
            
            for (int i = 0; i < lightSetup.DirLightCol.Length; ++i)
            {
                lightSetup.DirLightCol[i] = ModulateU32Light(lightSetup.DirLightCol[i], mod);
            }

            lightSetup.AmbientCol = ModulateU32Light(lightSetup.AmbientCol, mod);

            return lightSetup;
        }

        /// <summary>
        /// Both teleport states need Container to be non-null. Teleporting shrinks the ball from
        /// full size at AnimTime 0.7 to nothing at 0.5; for example, 0.6 gives 0.25. TeleportingIn
        /// grows it from nothing at 0.5 to full size at 0.3. Both curves are squared, so the change
        /// is eased.
        /// </summary>
        protected virtual float GetRenderScaleFactor()
        {
            float scaleFactor = 1.0f;

            if (State == BallState.Teleporting)
            {
                float mod2 = 1.0f - (Container.Slots[ContainerSlotIndex].AnimTime - 0.5f) * 2.0f * 2.5f;
                mod2 = 1.0f - Math.Max(0, Math.Min(1, mod2));

                mod2 = mod2 * mod2;
                scaleFactor *= mod2;
            }

            if (State == BallState.TeleportingIn)
            {
                float mod2 = (1.0f - Container.Slots[ContainerSlotIndex].AnimTime * 2f);
                mod2 *= 2.5f;
                mod2 = Math.Max(0, Math.Min(1, mod2));
                mod2 = mod2 * mod2;
                scaleFactor *= mod2;
            }

            return scaleFactor;
        }

        protected virtual Matrix4 GetFudgedSubBallMatrix()
        {
            // The model is drawn at this fixed fraction of its size, further scaled by the
            // teleport factor, and placed at SubBallPos.
            float scaleFactor = 0.9090909f;
            scaleFactor *= GetRenderScaleFactor();

            Matrix4 result = SubBallMatrix;
            result.AxisW = SubBallPos;
            result.AxisX *= scaleFactor;
            result.AxisY *= scaleFactor;
            result.AxisZ *= scaleFactor;
            return result;
        }

        public override void Render()
        {
            base.Render();

            Matrix4 r2 = GetFudgedSubBallMatrix();

            Model model = GetModel();
            model.Render(ref r2, GetModifiedLightSetup());


            // Always at least 0.25, because GetLightLevel is clamped to 0..1, so the glow pass
            // always runs.
            float glowScale = GetLightLevel() * 0.75f + 0.25f;
            if (glowScale > 0)
            {
                // The glow sprites are drawn additively without writing depth. Both render states
                // are restored afterwards so later draws are not affected.
                RenderStateManager.SetDepthWrite(false);
                RenderStateManager.SetAdditiveBlending();

                var lightSetup = LightManager.GetLightSetup(World, r2.AxisW);
                for (int i = 0; i < lightSetup.DirLightCol.Length; ++i)
                {
                    // Each sprite faces halfway between the light direction and the camera, with
                    // world up used to build the other axes, and is pushed 0.25 toward that
                    // direction.
                    var rm = r2;
                    rm.AxisZ = lightSetup.DirLightDir[i].Normalize();
                    var camDir = Camera.GetActiveCamera().Matrix.AxisW - r2.AxisW;
                    rm.AxisZ = (rm.AxisZ + camDir.Normalize()).Normalize();
                    rm.AxisY = Vector3.UnitY;
                    rm.AxisX = rm.AxisZ.Cross(rm.AxisY);
                    rm.AxisY = rm.AxisX.Cross(rm.AxisZ);
                    rm.Orthonormalize();
                    var rScale = GetRenderScaleFactor();
                    rm.AxisW += 0.25f * rScale * rm.AxisZ;
                    // colSumFactor runs from 0 for a black light to 1 for white. Darker lights get
                    // larger but fainter glows. For example, white at glowScale 1 gives alpha 255
                    // and size 0.25, while black gives alpha 63 and size 0.5.
                    uint colSum = (lightSetup.DirLightCol[i] >> 16 & 0xFF) + (lightSetup.DirLightCol[i] >> 8 & 0xFF) + (lightSetup.DirLightCol[i] & 0xFF);
                    float colSumFactor = (float)colSum / (255.0f * 3);
                    float glowScale2 = glowScale * (0.5f + 0.5f * colSumFactor);
                    rScale *= (2 - colSumFactor) * 0.25f;
                    rm.AxisX *= rScale;
                    rm.AxisY *= rScale;
                    GameScene.Draw3DTexture(ref rm, Assets.Common.GlowTextures[4], ((uint)(255 * glowScale2 * glowScale2) << 24) | (lightSetup.DirLightCol[i] & 0xFFFFFF));
                }

                RenderStateManager.SetNormalBlending();
                RenderStateManager.SetDepthWrite(true);
            }
        }

        public virtual Model GetModel()
        {
            return Assets.Common.RedBall;
        }

        /// <summary>
        /// Takes the model's bounds, enlarged by 5%, through the same matrix used for drawing, so
        /// the bounds follow the wobble and teleport scaling.
        /// </summary>
        public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
        {
            min = GetModel().minBounds;
            max = GetModel().maxBounds;

            Matrix4 r2 = GetFudgedSubBallMatrix();
            min = r2.TransformPoint(min * 1.05f);
            max = r2.TransformPoint(max * 1.05f);

            coversEntireScreen = false;
            boundsAre2D = false;
        }

        /// <summary>
        /// Returns true when the ball moves to a slot or falls out, and false when it stays. The
        /// first slider in the other row with a slot under the ball decides the outcome. If no such
        /// slider exists, the ball falls out.
        /// </summary>
        public virtual bool Tip()
        {
            if (Container == null) 
            {
                return false;
            }

            // Blocks a second tip while BallLerpXY still holds exactly the value a previous tip
            // set, before Simulate has ramped it.
            if (BallLerpXY == 0.2f)
            {
                return false;
            }

            bool inFront = Container.InFront;
            var realPos = Matrix.ColumnW.Xyz;

            foreach (var entity in World.AllEntities)
            {
                if (entity is GameSlider)
                {
                    var slider = entity as GameSlider;
                    if (slider.InFront != inFront)
                    {
                        int hole = slider.GetSlotForPoint(ref realPos);
                        if (hole >= 0 && !slider.Exploding)
                        {

                            // Cleared on each tip attempt; it stays set only when a bomb swap
                            // pairs the two balls.
                            WillHitBall = null;
                            if (slider.Slots[hole].Open && slider.Slots[hole].SwitchedOpen)
                            {
                                if (slider.Slots[hole].Occupant != null)
                                {
                                    // If we are a bomb, only collide with the current ball
                                    if (slider.Slots[hole].Occupant is Bomb || this is Bomb)
                                    {
                                        var occupant = slider.Slots[hole].Occupant;
                                        var cont = Container;
                                        var slotIndex = ContainerSlotIndex;
                                        occupant.RemoveFromSlot();
                                        RemoveFromSlot();
                                        occupant.InsertInSlot(cont, slotIndex, false);

                                        InsertInSlot(slider, hole, false);
                                        occupant.BallLerpXY = 0.2f;
                                        occupant.BallLerpZ = 0.06f;
                                        WillHitBall = occupant;
                                        occupant.WillHitBall = this;
                                    }
                                    else
                                    {
                                        // Two ordinary balls cannot share a hole, so the tip fails
                                        // with a small wobble of up to ±0.5 sideways and 1 toward
                                        // the other row.
                                        var offsetDir = (float)HSSystem.GenericPRNG.NextDouble() - 0.5f;
                                        SubBallVel += new Vector3(offsetDir, 0, inFront ? -1 : 1);
                                        return false;
                                    }
                                }
                                else
                                {
                                    InsertInSlot(slider, hole);
                                    if (this is Bomb)
                                    {
                                        slider.PlaySound(GameSlider.SliderSounds.MineRoll);
                                    }
                                    else
                                    {
                                        slider.PlaySound(GameSlider.SliderSounds.BallDrop);
                                    }
                                }

                                // Fast XY easing and slow Z easing make the ball slide across and
                                // then sink into the other row.
                                BallLerpXY = 0.2f;
                                BallLerpZ = 0.15f;
                                return true;
                            }
                            else
                            {
                                // A closed or switched-shut hole turns the tip into a kick ten
                                // times stronger than the occupied-hole wobble. Bombs play the
                                // mine sound on the target slider; other balls play a wobble sound
                                // on their own slider.
                                var offsetDir = (float)HSSystem.GenericPRNG.NextDouble() - 0.5f;
                                SubBallVel += new Vector3(offsetDir, 0, inFront ? -1 : 1) * 10;
                                if (Container != null)
                                {
                                    if (this is Bomb)
                                    {
                                        slider.PlaySound(GameSlider.SliderSounds.MineRoll);
                                    }
                                    else
                                    {
                                        Container.PlaySound(GameSlider.SliderSounds.BallWobble);
                                    }
                                }

                                return false;
                            }
                        }
                    }
                }
            }
            FallOut();
            return true;
        }

        /// <summary>
        /// The row is taken from the container when there is one, otherwise from the ball's depth
        /// (Z above -0.5 counts as front). Front balls fall toward -Z and back balls toward +Z, at
        /// 5 times z_modifier. RemoveFromSlot switches the state to Freefall.
        /// </summary>
        public void FallOut(float z_modifier = 1.0f)
        {
            bool inFront;

            if (Matrix.AxisW.Z > -0.5f)
            {
                inFront = true;
            }
            else
            {
                inFront = false;
            }

            if (Container != null)
            {
                inFront = Container.InFront;
            }
            if (Container != null)
            {
                Container.PlaySound(GameSlider.SliderSounds.BallLost);
            }

            RemoveFromSlot();
            FallVelocity = new Vector3(0, 0, (inFront ? -1 : 1) * 5.0f);
            FallVelocity.Z *= z_modifier;
            // In low gravity, back-row balls near Y = -1 (within 0.75) also drift 0.5 sideways,
            // left when X < 2.5 and right otherwise. For example, a ball at (3,-1.2,-2) gets X
            // velocity 0.5.
            if (Math.Abs(gravityStrength) < 2.0f && !inFront)
            {
                if (Math.Abs(Matrix.AxisW.Y - -1) < 0.75f)
                {
                    if (Matrix.AxisW.X < 2.5f)
                    {
                        FallVelocity.X = -0.5f;
                    }
                    else
                    {
                        FallVelocity.X = 0.5f;
                    }
                }
            }
        }

        /// <summary>
        /// Rotation comes straight from mat, and the position moves part way from the current one
        /// toward the slot. For example, with BallLerpXY at 0.4 the ball covers 40% of the
        /// remaining XY gap on each call.
        /// </summary>
        public void UpdateSlotPos(ref Matrix4 mat)
        {
            var temp_pos = Matrix.ColumnW.Xyz;
            var pos = mat.ColumnW.Xyz;
            temp_pos.Xy = pos.Xy * BallLerpXY + temp_pos.Xy * (1.0f - BallLerpXY);
            temp_pos.Z = pos.Z * BallLerpZ + temp_pos.Z * (1.0f - BallLerpZ);

            var new_mat = mat;
            new_mat.ColumnW = new Vector4(temp_pos, 1);
            Matrix = new_mat;
        }

        /// <summary>
        /// Returns false without changing anything when the slot is closed, occupied, or a
        /// switchable slot that is not switched open. If the ball was already in a slot, it leaves
        /// it first.
        /// </summary>
        public bool InsertInSlot(GameSlider container, int slot_index, bool triggering_allowed = true)
        {
            if (!container.Slots[slot_index].Open)
            {
                return false;
            }

            if (container.Slots[slot_index].Occupant != null)
            {
                return false;
            }

            if (container.Slots[slot_index].Type == GameSlider.SlotType.Switchable && !container.Slots[slot_index].SwitchedOpen)
            {
                return false;
            }

            if (Container != null)
            {
                RemoveFromSlot();
            }

            container.Slots[slot_index].Occupant = this;
            Container = container;
            ContainerSlotIndex = slot_index;
            // Set after RemoveFromSlot, which had changed the state to Freefall.
            State = BallState.InContainer;

            // With triggering allowed, a switch slot starts Switching and a warp slot starts
            // Teleporting. Callers that move balls as a side effect pass false to avoid chain
            // reactions.
            if (triggering_allowed && container.Slots[slot_index].Type == GameSlider.SlotType.Switch)
            {
                State = BallState.Switching;
            }

            if (triggering_allowed && container.Slots[slot_index].Type == GameSlider.SlotType.Warp && container.Slots[slot_index].Type == GameSlider.SlotType.Warp)
            {
                // Teleports to the first other open warp slot with the same WarpIndex on any stage
                // slider. The destination is not reserved, so Simulate handles it being taken by
                // the time the ball arrives. Both slots' animations restart at 1.0.
                foreach (var entity in World.EntitiesByLayer[(int)Layers.Stage])
                {
                    if (entity is GameSlider)
                    {
                        var slider = (GameSlider)entity;
                        for (int i = 0; i < slider.GetLength(); ++i)
                        {
                            if (slider.Slots[i].Open && slider.Slots[i].Type == GameSlider.SlotType.Warp && slider.Slots[i].WarpIndex == container.Slots[slot_index].WarpIndex && (slider != container || i != slot_index))
                            {
                                container.Slots[slot_index].AnimTime = 1.0f;
                                slider.Slots[i].AnimTime = 1.0f;
                                TeleportDestSlider = slider;
                                TeleportDestSlot = i;
                                State = BallState.Teleporting;
                                Assets.Common.TeleportSoundOut.PlayOneShot();
                                return true;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Leaving a slot always ends in Freefall. The thrown exception enforces that the slot and
        /// the ball still point at each other.
        /// </summary>
        public void RemoveFromSlot()
        {
            if (Container == null)
            {
                // Not inserted.
                return;
            }

            if (Container.Slots[ContainerSlotIndex].Occupant != this)
            {
                throw new Exception("Container slot contents mismatch!");
            }

            Container.Slots[ContainerSlotIndex].Occupant = null;
            Container = null;
            ContainerSlotIndex = -1;
            State = BallState.Freefall;
        }

        /// <summary>
        /// Keeps only the first touch and returns true either way. Simulate clears the touch on
        /// release.
        /// </summary>
        public override bool NotifyInitialTouch(TouchManager.Touch touch)
        {
            if (DraggingTouch == null)
            {
                DraggingTouch = touch;
                TapBallDetect = 0.0f;
            }
            return true;
        }

        public override void GetBoundingBox(out Vector3 minBounds, out Vector3 maxBounds)
        {
            // A fixed cube of side 1 centred on the ball, independent of the model's bounds.
            minBounds = -new Vector3(0.5f, 0.5f, 0.5f);
            maxBounds = new Vector3(0.5f, 0.5f, 0.5f);
        }

        public override Layers GetLayer()
        {
            return Layers.Effects;
        }

        /// <summary>
        /// Setting the property queues a redraw only when the matrix actually changes.
        /// </summary>
        protected Matrix4 SubBallMatrix
        {
            get
            {
                return InternalSubBallMatrix;
            }
            set
            {
                if (value != InternalSubBallMatrix)
                {
                    InternalSubBallMatrix = value;
                    QueueRedraw();
                }
            }
        }

        /// <summary>
        /// Paired with TeleportDestSlider while Teleporting; it is only read when that is non-null.
        /// </summary>
        private int TeleportDestSlot = -1;
        public GameSlider Container;
        /// <summary>
        /// Written only by a bomb swap in Tip, where the two balls point at each other.
        /// </summary>
        public Ball WillHitBall;
        private bool firstCorner = true;
        public ExitTube firstExitTube;
        public ExitTube currentExitTube;
        /// <summary>
        /// Shared between the entry and exit tube roll and the slot wobble. Simulate clears it once
        /// it stops playing.
        /// </summary>
        public AudioInstance rattleSound;
        /// <summary>
        /// RollSFX is the horizontal roll in exit tubes. RollSFX2 is the vertical tube roll and the
        /// corner sound; LeftStage clears both on each segment change.
        /// </summary>
        public AudioInstance RollSFX;
        public AudioInstance RollSFX2;
        public GameSlider TeleportDestSlider;
    }
}
