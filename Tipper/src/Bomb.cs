/*
 * A bomb variant of a ball. Each simulation step it first lets the base ball move, then rolls its
 * inner model by how far it moved. When it is close in depth to its container and has a ball it
 * will hit, it shatters every slider whose slot holds its position and pushes the hit ball away,
 * or sets it off if that ball is also a bomb. It then explodes itself. Explode guards on
 * ShouldDie, so a chain of bombs gives each its effects once.
 */
using System;
using Sce.PlayStation.Core;
using PSSCommon;
using Tipper;

namespace Tipper
{
    public class Bomb : Ball
    {
        /// <summary>
        /// Holds Matrix.AxisW as of the last step in which the inner ball rolled. It is only
        /// updated inside that branch, so containerMovement spans every step since then.
        /// </summary>
        private Vector3 PrevBallPos;

        public override void Simulate()
        {
            // Captured before base.Simulate so the difference afterwards is this step's movement
            // of the inner ball.
            Vector3 PrevSubBallPos = SubBallPos;

            base.Simulate();

            Vector3 ballMovement = SubBallPos - PrevSubBallPos;
            Vector3 containerMovement = Matrix.AxisW - PrevBallPos;

            // Movement below this threshold skips the roll entirely and leaves PrevBallPos
            // unchanged.
            if (ballMovement.LengthSquared() > 0.000001f)
            {
                float multiplier = 1f;
                if (State == BallState.Freefall)
                {
                    // In freefall the roll is damped by depth. For example, Z = -2 gives 0.5 and Z
                    // = 1 gives 1/2 = 0.5, while Z from -1 to 0 keeps 1.
                    if (Matrix.AxisW.Z < -1)
                        multiplier = -1f / Matrix.AxisW.Z;
                    if (Matrix.AxisW.Z > 0)
                        multiplier = 1f / (Matrix.AxisW.Z + 1);
                }

                Matrix4 xRot = Matrix4.RotationX(ballMovement.Z * 4f * multiplier);
                // Sideways roll uses the ball's X movement relative to the container's, so moving
                // along with the container adds no spin.
                Matrix4 zRot = Matrix4.RotationZ((containerMovement.X - ballMovement.X) * 4f * multiplier);
                SubBallMatrix = xRot * SubBallMatrix;
                SubBallMatrix = zRot * SubBallMatrix;
                // Repeated multiplication drifts from a pure rotation through float error, and
                // re-orthonormalizing each roll keeps the axes unit length.
                SubBallMatrix.Orthonormalize();
                PrevBallPos = Matrix.AxisW;
            }

            if (Container != null && Math.Abs(Container.Matrix.AxisW.Z-Matrix.AxisW.Z) < 0.6f)
            {
                Vector3 BallPos = Matrix.ColumnW.Xyz;

                if (WillHitBall != null)
                {
                    Ball hit = WillHitBall;
                    Vector3 BombPos = Matrix.ColumnW.Xyz;

                    // Starts at 1 and becomes the greatest length of any slider that has a slot at
                    // the bomb's position.
                    float longestGap = 1;

                    // The first pass only measures; the second pass shatters each matching slider
                    // with that shared gap. Both iterate over an array copy of the entity list.
                    foreach (Entity ent in World.AllEntities.ToArray())
                    {
                        if (ent is GameSlider)
                        {
                            GameSlider slider = ((GameSlider)ent);
                            if (slider.GetSlotForPoint(ref BallPos) >= 0)
                            {
                                longestGap = Math.Max(longestGap, slider.GetLength() * 1f);
                            }
                        }
                    }

                    // If the bomb is inside a slider, shatter the entire slider
                    foreach (Entity ent in World.AllEntities.ToArray())
                    {
                        if (ent is GameSlider)
                        {
                            GameSlider slider = ((GameSlider)ent);
                            if (slider.GetSlotForPoint(ref BallPos) >= 0)
                            {
                                slider.ShatterSlider(BombPos, 0, longestGap, false);
                            }
                        }
                    }


                    if (hit is Bomb)
                    {
                        ((Bomb)hit).Explode();
                    }
                    else
                    {
                        // Pushes the hit ball directly away from the bomb at speed 0.5, plus a
                        // random upward lift between 0 and 0.1.
                        hit.FallVelocity = ((hit.Matrix.AxisW - Matrix.AxisW).Normalize()) * 0.5f;
                        hit.FallVelocity.Y += 0.1f * (float)HSSystem.GenericPRNG.NextDouble();
                        GameScene scene = HSScene.GetActiveScene() as GameScene;
                        if (scene != null)
                        {
                            scene.TriggerTutorial("%TUTORIAL_BOMBS_FAILURE%", false, false);
                        }
                    }

                    // Runs in both branches, so hitting another bomb detonates both.
                    Explode();
                }
            }
        }

        protected override Matrix4 GetFudgedSubBallMatrix()
        {
            Matrix4 SubMatrix = SubBallMatrix;
            // Places the inner model at SubBallPos and shrinks its axes to 1/2.4 of the rolled
            // matrix's size.
            SubMatrix.AxisW = SubBallPos;

            SubMatrix.AxisX *= 1 / 2.4f;
            SubMatrix.AxisY *= 1 / 2.4f;
            SubMatrix.AxisZ *= 1 / 2.4f;
            return SubMatrix;
        }

        public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
        {
            min = new Vector3(-0.65f, -0.65f, -0.65f);
            max = new Vector3(0.65f, 0.65f, 0.65f);

            Matrix4 matrix = GetFudgedSubBallMatrix();
            // The ±0.65 box is scaled by the fudged matrix's axis length. With unit axes this
            // gives a half-size of 0.65/2.4, about 0.27, around SubBallPos.
            min = matrix.AxisW + min * matrix.AxisX.Length();
            max = matrix.AxisW + max * matrix.AxisX.Length();

            coversEntireScreen = false;
            boundsAre2D = false;
        }

        public override Model GetModel()
        {
            return Assets.Common.Bomb;
        }

        public override bool Tip()
        {
            return base.Tip ();
        }

        public void Explode()
        {
            // A second call does nothing, which keeps chained or repeated detonations from
            // spawning effects again.
            if (!ShouldDie)
            {
                ShouldDie = true;
                GameScene scene = HSScene.GetActiveScene() as GameScene;
                if (scene != null)
                {
                    scene.explosionParticleSystem.SpawnParticles(Matrix.ColumnW.Xyz, 50);
                    scene.smokeParticleSystem.SpawnParticles(Matrix.ColumnW.Xyz, 10);
                    scene.FlashScreen = 1;

                    if (Assets.Level.Theme == "Underwater")
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight bubbles at the bomb's X and Y with Z fixed at 1, each given a
                            // random value between 0.025 and 0.325.
                            new Bubble(World, new Vector3(Matrix.AxisW.X, Matrix.AxisW.Y, 1), 1, 
                                (float)HSSystem.GenericPRNG.NextDouble() * 0.3f + 0.025f, true);
                        }
                    }
                }

                World.QueueForAdd(new ExplosionSprite(Matrix));

                // A level-specific explosion sound takes precedence over the common one.
                if (Assets.Level.MineExplode != null)
                    Assets.Level.MineExplode.PlayOneShot(false);
                else Assets.Common.MineExplode.PlayOneShot(false);
            }
        }
    }
}
