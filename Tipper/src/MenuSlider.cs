/*
 * Drives a menu bar that slides in from off-screen, can be dragged or tapped, fires menu callbacks
 * when pushed to an end, and slides away again. The constructor places the bar 5 to 10 units away
 * from its rest position StartPos, and Simulate eases it back there before any input counts. After
 * that, Steps picks the mode: 0 is a free slide that springs back, above 0 snaps to multiples of
 * Steps, and below 0 is a left/right selector. HitEndLimit turns reaching a bound into
 * MenuCallbackLeft, MenuCallbackRight or a scene transition. LeaveScreen sets LeaveDirection, and
 * Simulate then drives the bar off until all four corners are off-screen and it is marked to die.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;

namespace Tipper
{
	public class MenuSlider : GameSlider
	{
		/// <summary>
		/// Rest position the bar eases back to; the constructor sets it and later movement is
		/// measured from it.
		/// </summary>
		public Vector3 StartPos = Vector3.Zero;
		public PSSCommon.SimpleFont OverrideFEFont;
		public int menuEntry;
		/// <summary>
		/// Grey level of the ambient light in Render; 0.6 while dragged, and it decays back to 0.5.
		/// </summary>
		private float Light = 0.5f;
		private float PrevLight = 0.5f;
		public bool AtTop = false;
		public string Name = null;
		public string Description = null;
		public GameData.StageID LevelIndex;
		public GameData.MedalType Medal = 0;
		public bool MedalPerfect = false;
		public MenuScene.MenuCallback MenuCallback = null;
		public MenuScene.MenuCallback MenuCallbackLeft = null;
		public MenuScene.MenuCallback MenuCallbackRight = null;
		public MenuScene.SliderCallback AlteredCallback = null;
		private bool Highlighted = false;
		public Vector3 NameOffset = Vector3.Zero;
		public int Height = 1;
		private bool WasDragged = false;
		/// <summary>
		/// Direction back toward StartPos from the spawn point; SlideDelta is the slider axis
		/// dotted with it, so its sign says which end counts as the activating end.
		/// </summary>
		Vector3 SlideDirection;
		float SlideDelta;
		/// <summary>
		/// Seconds the current touch has been held; set to 999 once the touch moves more than 30
		/// pixels, so it no longer counts as a tap.
		/// </summary>
		float TapDetect = 0;
		/// <summary>
		/// 0 means a free slide, above 0 snaps to multiples of this value, below 0 means a
		/// left/right selector.
		/// </summary>
		public float Steps = 0;
		/// <summary>
		/// Opacity of the slide arrow or step bar, from 0 to 1; any value above 0 keeps the arrow
		/// drawn.
		/// </summary>
		public float FadeOutArrow = 0;
		private float PrevFadeOutArrow;
		bool AutoSlide = false;
		float AutoSlideSpeed = 0;
        public MenuSlider AutoSlideOtherOnTap = null;
		public bool Locked = false;
        public bool BuyNow = false;
        public float AnimBounce = 0;
        public bool Invisible = false;
        /// <summary>
        /// Set by LeaveScreen; any non-zero value puts the bar into its exit animation.
        /// </summary>
        Vector3 LeaveDirection = Vector3.Zero;
        /// <summary>
        /// Any value above 0 means the bar is still sliding in; Simulate sets it to 0 once the bar
        /// is within 0.1 of StartPos.
        /// </summary>
        float EnterTime = 1;
        public HSTexture MenuTexture;
        public float MenuTextureScale = 1;
        public string OnTouchedMessage = null;

		/// <summary>
		/// The slide direction is flipped by which side of the screen the bar's end lies on, so the
		/// bar enters from the nearer edge. The bar then starts 5 to 10 units back along that
		/// direction.
		/// </summary>
		public MenuSlider(Matrix4 m)
		{
			StartPos = m.AxisW;
			Vector3 slideVec = m.AxisX;
			Vector3 endPos = m.AxisW + m.AxisX * (Length - 1) * 1;
			// A bar whose axis is mostly vertical counts as in front, and its end is tested on Y;
			// otherwise the end is tested on X.
			InFront = Math.Abs(m.AxisX.X) < 0.5f;
			if(InFront && endPos.Y > -1)
				slideVec *= -1;
			if(!InFront && endPos.X < 2.5f)
				slideVec *= -1;
			m.AxisW += slideVec * (5f + 5 * (float)PSSCommon.HSSystem.GenericPRNG.NextDouble());
			Matrix = m;
			SlideDirection = slideVec * -1;
			SlideDelta = m.AxisX.Dot(SlideDirection);
            SetLength(1);
        }

		/// <summary>
		/// Eases the bar toward StartPos. While entering it moves at most 6 units per second in
		/// world space. Otherwise the Y offset along the bar's own axis is removed at once and the
		/// X offset decays.
		/// </summary>
		override public void SnapToGrid()
		{
			if(AutoSlide)
				return;

			if(EnterTime > 0)
			{
				Vector3 d = Matrix.AxisW - StartPos;
				Vector3 delta = d * -1;
				if(Math.Abs(delta.Length()) > 0.001f)
				{
					if(Math.Abs(delta.Length()) > Time.FrameTime * 6)
						delta = delta.Normalize() * Time.FrameTime * 6;
					// Pre-multiplying applies the world-space delta. The later branches
					// post-multiply, so their offsets lie along the bar's own axes.
					Matrix = Matrix4.Translation(delta) * Matrix;
					return;
				}
			}
			else
			{
				Vector3 d = Matrix.AxisW - StartPos;
				float dyDelta = d.Dot(Matrix.ColumnY.Xyz);
				if(Math.Abs(dyDelta) > 0.001f)
				{
					Matrix *= Matrix4.Translation(new Vector3(0, -dyDelta, 0));
				}
				if(Steps <= 0)
				{
					Vector3 d2 = Matrix.AxisW - StartPos;
					float dxDelta = d2.Dot(Matrix.ColumnX.Xyz);
					// Closes 10% of the remaining gap per 60 Hz frame. The scale factor is capped
					// at 3 so that long frames don't overshoot.
					float dx2Delta = -dxDelta * 0.1f;
					if(Math.Abs(dx2Delta) > 0.001f)
					{
						Matrix *= Matrix4.Translation(new Vector3(dx2Delta * Math.Min(3, Time.FrameTime * 60), 0, 0));
						return;
					}
				}
				else
				{
					// Finds the signed distance to the nearest multiple of Steps. With Steps 1 and
					// offset 2.7, the fraction 0.7 becomes -0.3, so the bar moves +0.03 per frame
					// toward 3.
					float dxDelta = (Matrix.AxisW - StartPos).Dot(Matrix.AxisX);
					dxDelta /= Steps;
					dxDelta -= (float)Math.Floor(dxDelta);
					if(dxDelta > 0.5f)
						dxDelta--;
					dxDelta *= Steps;
					float dx2Delta = -dxDelta * 0.1f;
					if(Math.Abs(dx2Delta) > 0.001f)
					{
						Matrix *= Matrix4.Translation(new Vector3(dx2Delta * Math.Min(3, Time.FrameTime * 60), 0, 0));
					}
				}
			}
		}

		/// <summary>
		/// Narrows the base bounds to an offset range measured from StartPos. With Steps 0, the
		/// free range is [-0.2, 1] for a positive SlideDelta and [-1, 0.2] otherwise. Selectors
		/// replace the base bounds with [-0.99, 0.99], and stepped bars keep the base bounds.
		/// </summary>
		override public void GetSliderMovementBounds(Matrix4 mat, out float x_min, out float x_max)
		{
			base.GetSliderMovementBounds(mat, out x_min, out x_max);
			if(Steps == 0)
			{
				if(SlideDelta > 0)
				{
					// Each bound is the target offset minus the current offset; at offset 0.5 and
					// positive SlideDelta, x_max becomes 0.5.
					x_min = Math.Max(x_min, -0.2f - (mat.AxisW - StartPos).Dot(mat.AxisX));
					x_max = Math.Min(x_max, 1 - (mat.AxisW - StartPos).Dot(mat.AxisX));
				}
				else
				{
					x_min = Math.Max(x_min, -1 - (mat.AxisW - StartPos).Dot(mat.AxisX));
					x_max = Math.Min(x_max, 0.2f - (mat.AxisW - StartPos).Dot(mat.AxisX));
				}
			}

			if(Steps < 0)
			{
				x_min = -0.99f - (mat.AxisW - StartPos).Dot(mat.AxisX);
				x_max = 0.99f - (mat.AxisW - StartPos).Dot(mat.AxisX);
			}

			return;
		}

		/// <summary>
		/// Runs once per frame in this order: exit animation, entry easing, tap detection,
		/// auto-slide, base movement, then arrow and highlight state. The exit and entry phases
		/// return early, so input is ignored during either.
		/// </summary>
		override public void Simulate()
		{
        if(AnimBounce > 0)
            AnimBounce += PSSCommon.Time.FrameTime;

		// These copies let NeedsRedraw detect changes made during this frame.
		PrevFadeOutArrow = FadeOutArrow;
        PrevLight = Light;

        if(LeaveDirection != Vector3.Zero)
        {
			if(Steps > 0)
				FadeOutArrow = Math.Max(0, FadeOutArrow - Time.FrameTime);
			
			Matrix4 m = Matrix;
			// Moves the bar out of the Z band between -2 and 2 first. It goes further back or
			// forward depending on which side of -0.5 it sits, and only then slides sideways.
			if(Matrix.AxisW.Z < -0.5f && Matrix.AxisW.Z > -2)
			{
				m.AxisW += new Vector3(0, 0, -1) * Time.FrameTime * 10;
				Matrix = m;
				return;
			}
			if(Matrix.AxisW.Z > -0.5f && Matrix.AxisW.Z < 2)
			{
				m.AxisW += new Vector3(0, 0, 1) * Time.FrameTime * 10;
				Matrix = m;
				return;
			}
			m.AxisW += LeaveDirection * Time.FrameTime * 10;
			int cullCornersCount = 0;
			for(int p = 0; p < 4; ++p)
			{
				// Corners of the bar's rectangle at offsets -0.5 and Length-0.5 along X and -0.5
				// and Height-0.5 along Y, taken from the matrix before this frame's move.
				Vector3 v = Matrix.AxisW + Matrix.AxisX * ((p % 2) * Length - 0.5f) * 1 - Matrix.AxisY * ((p / 2) * Height - 0.5f);
				Vector3 cameraPoint = Camera.GetActiveCamera().Project(v);
				if(cameraPoint.X < 0 || cameraPoint.X > Renderer.Context.Screen.Width || cameraPoint.Y < 0 || cameraPoint.Y > Renderer.Context.Screen.Height)
					cullCornersCount += 1;
			}

			// The bar is removed only when all four projected corners are outside the screen.
			if(cullCornersCount >= 4)
			{
				ShouldDie = true;
			}

			Matrix = m;
			return;
        }
		
        if(EnterTime > 0)
        {
            SnapToGrid();
            if((StartPos - Matrix.AxisW).LengthSquared() < 0.01f)
                EnterTime = 0;
			return;
		}
		
		// Taps are only handled by free sliders or by bars that forward a tap to another slider.
		if(DraggingTouch != null && (Steps == 0 || AutoSlideOtherOnTap != null))
		{
			if(!DraggingTouch.Active)
			{
				// A release counts as a tap if it came within 0.3 seconds and moved less than 30
				// pixels overall.
				if(TapDetect < 0.3f)
				{
					Vector2 delta = DraggingTouch.InitialPosition - DraggingTouch.LastPosition;
					if(delta.Length() < 30)
					{
                        if(AutoSlideOtherOnTap != null)
                        {
							ArrowFade = 0;
							MenuScene s = HSScene.GetActiveScene() as MenuScene;
							// Only a visible, draggable, normal target with a MenuCallback
							// triggers the transition. The scene's sliders are removed, and the
							// target's callback and LevelIndex are queued.
							if(s != null)
							if(AutoSlideOtherOnTap.MenuCallback != null && AutoSlideOtherOnTap.Draggable && !AutoSlideOtherOnTap.Invisible && AutoSlideOtherOnTap.Type == SliderType.Normal)
							{

								s.RemoveSliders();
								s.NextMenuTransition = AutoSlideOtherOnTap.MenuCallback;
								s.NextMenuTransitionParameter = AutoSlideOtherOnTap.LevelIndex;
								DraggingTouch = null;
								return;
							}
						}
						else
						{
							// A tap toggles auto-slide and restarts its speed at 1. Starting it
							// cancels auto-slide on every other MenuSlider, so only one bar moves
							// on its own.
							AutoSlide = !AutoSlide;
							AutoSlideSpeed = 1;
							if(AutoSlide)
							{
								foreach(Entity e in World.AllEntities)
									if(e is MenuSlider && e != this)
									{
										MenuSlider m = e as MenuSlider;
										m.AutoSlide = false;
									}
								PlaySound(SliderSounds.Swoosh, false);
							}
						}
					}
				}
			}
			else
			{
				TapDetect += Time.FrameTime;
				Vector2 delta = DraggingTouch.Position - DraggingTouch.InitialPosition;
				if(delta.Length() > 30)
					TapDetect = 999;
			}
		}

		// Moves toward the bound on the activating side, and speed grows by 6 per second. At 60
		// fps the first step is about 0.017 and the speed rises 0.1 each frame.
		if(AutoSlide)
		{
			float x_min, x_max;
			GetSliderMovementBounds(Matrix, out x_min, out x_max);
			Vector3 target = StartPos + SlideDirection * (SlideDelta < 0 ? x_min : x_max);
			float oldAutoSlideSpeed = AutoSlideSpeed;
			AutoSlideSpeed += Time.FrameTime * 6;
			float delta;
			if(SlideDelta < 0)
				delta = Math.Max(x_min, -Time.FrameTime * oldAutoSlideSpeed);
			else
				delta = Math.Min(x_max, Time.FrameTime * oldAutoSlideSpeed);

			Matrix4 m = Matrix;
			m.AxisW += m.AxisX * delta;
			Matrix = m;

			// The step equals the bound only when it was clamped, meaning the end was reached this
			// frame.
			if(delta == (SlideDelta < 0 ? x_min : x_max))
				HitEndLimit(delta >= 0);
		}

		float oldSlideOffset = Matrix.AxisW.Dot(Matrix.AxisX);
		base.Simulate();
		float newSlideOffset = Matrix.AxisW.Dot(Matrix.AxisX);

		// The callback fires on movement above 0.01 along the axis, or on every frame while a
		// touch is held.
		if(AlteredCallback != null)
			if(Math.Abs(oldSlideOffset - newSlideOffset) > 0.01f || DraggingTouch != null)
				AlteredCallback(this);

		if(Steps > 0)
			FadeOutArrow = Math.Min(1, FadeOutArrow + Time.FrameTime);

		if(DraggingTouch != null)
		{
			// On the first dragged frame, other free or selector bars get a tiny arrow opacity, so
			// their arrows keep fading out while this one shows fully.
			if(!WasDragged)
			{
				foreach(Entity e in World.AllEntities)
					if(e is MenuSlider)
					{
						MenuSlider m = e as MenuSlider;
						if(m.Steps <= 0)
							m.FadeOutArrow = 0.001f;
					}
				Highlighted = true;
				FadeOutArrow = 1;
			}

			Light = 0.6f;

			Vector2 delta = DraggingTouch.LastPosition - DraggingTouch.InitialPosition;
			// A drag longer than 30 pixels clears the highlight, so only a touch that stays put
			// keeps it.
			if(delta.Length() > 30)
				Highlighted = false;
		}
		else
		{
			Highlighted = false;
			Light = Math.Max(0.5f, Light - 0.05f);
			if(Steps <= 0)
			FadeOutArrow = Math.Max(0, FadeOutArrow - Time.FrameTime);
		}
		WasDragged = (DraggingTouch != null);
	}

        /// <summary>
        /// Picks an exit direction with the same edge rule as the constructor, but tests the bar's
        /// midpoint. Speed is scaled randomly between 0.5 and 1.
        /// </summary>
        public void LeaveScreen()
        {
			LeaveDirection = Matrix.AxisX;
			Vector3 endPos = Matrix.AxisW + Matrix.AxisX * (Length - 1) * 1 * 0.5f;
			if(InFront && endPos.Y > -1)
				LeaveDirection *= -1;
			if(!InFront && endPos.X < 2.5f)
				LeaveDirection *= -1;

			// Dropping the touch and arrow stops input and arrow drawing during the exit.
			DraggingTouch = null;
			FadeOutArrow = 0;

			LeaveDirection *= (float)PSSCommon.HSSystem.GenericPRNG.NextDouble() * 0.5f + 0.5f;

			// Two-row bars within 3 units of x = 2.5 leave straight up instead.
			if(Height > 1)
				if(Math.Abs(endPos.X - 2.5f) < 3)
					LeaveDirection = new Vector3(0, 1, 0);
			}

	/// <summary>
	/// Draws the bar, then its label (text or texture), description, lock, buy-now text, slide
	/// arrows and medal. Depth writes are turned off around flat textures and depth testing is
	/// turned off around icons, so these overlay the bar.
	/// </summary>
	override public void Render()
	{
		LightManager.LightSetup ls = LightManager.GetLightSetup(World, Matrix.ColumnW.Xyz);
		// Light 0.5 gives a grey of 127 in each channel, with full alpha.
		uint v = (uint)(Light * 0xFF);
		ls.AmbientCol = (0xFFu << 24) + (v << 16) + (v << 8) + (v);
		if(Type == SliderType.Immovable)
		{
			ls.AmbientCol = Ball.ModulateU32Light(ls.AmbientCol, 0.5f);
			for(int i = 0; i < ls.DirLightCol.Length; i++)
				ls.DirLightCol[i] = Ball.ModulateU32Light(ls.DirLightCol[i], 0.5f);
		}

		// Type is briefly set to Normal so RenderBarLit draws the usual bar; immovable bars are
		// darkened only through the halved lights.
		SliderType saveIt = Type;
		Type = SliderType.Normal;

		RenderStateManager.SetDepthWrite(true);
		RenderStateManager.EnableDepthTest();
        if(!Invisible)
		RenderBarLit(ls);
		Type = saveIt;

		if(Name != null)
		{
			string name = PSSCommon.LocalisationManager.Translate(Name);
			Vector3 p = Matrix.AxisW + new Vector3(0, 0, 0.33f);
            if(MenuTexture == null)
            {
                p += NameOffset;
			
                Vector3 p2 = p + Matrix.AxisX * (Length - 1) * 0.5f;
                Vector3 textPosition = PSSCommon.Camera.GetActiveCamera().Project(p2);
                p2 = p + Matrix.AxisX * -0.5f + Matrix.AxisY * 0.5f;
                Vector3 tex1 = PSSCommon.Camera.GetActiveCamera().Project(p2);
                p2 = p + Matrix.AxisX * (Length - 0.5f) + Matrix.AxisY * -0.5f;
                Vector3 tex2 = PSSCommon.Camera.GetActiveCamera().Project(p2);
                // Bars whose axis is mostly vertical place the name at the top or bottom end
                // instead of the middle. They also use a different fit rectangle.
                if(Math.Abs(Matrix.AxisX.Y) > 0.5f)
                {
                    if(AtTop)
                        textPosition = PSSCommon.Camera.GetActiveCamera().Project(p + Matrix.AxisX * (Length - 1));
                    else
                        textPosition = PSSCommon.Camera.GetActiveCamera().Project(p);
                    p2 = p + Matrix.AxisX * -0.5f + Matrix.AxisY * -0.5f;
                    tex1 = PSSCommon.Camera.GetActiveCamera().Project(p2);
                    p2 = p + Matrix.AxisX * (Length - 0.5f) * 0.5f + Matrix.AxisY * 0.5f;
                    tex2 = PSSCommon.Camera.GetActiveCamera().Project(p2);
                }

				SimpleFont f = OverrideFEFont != null ? OverrideFEFont : Assets.Common.FEFont;
				Vector2 size = f.GetTextExtents(name);
				// The padded text extent is fitted inside the projected rectangle; scale never
				// exceeds 1, so text only shrinks.
				size.X *= 1.1f;
				size.Y *= 0.8f;
				float scale = 1;
				scale = Math.Min(scale, (tex2.X - tex1.X) / size.X);
				scale = Math.Min(scale, (tex2.Y - tex1.Y) / size.Y);
				size = f.GetTextExtents(name, scale);
                textPosition.X = textPosition.X - size.X * 0.5f;
                textPosition.Y = textPosition.Y - size.Y * 0.5f;
                if(AnimBounce > 0)
                    textPosition.Y -= Math.Abs((float)Math.Sin(AnimBounce * Math.PI * 1.5f)) * 25;
                f.DrawText(name, textPosition.X, textPosition.Y, 0.01f, 0xFFFFFFFF, scale);
            }
            else
            {
                Vector3 tex1 = p + Matrix.AxisX * -0.5f + Matrix.AxisY * 0.5f;
                Vector3 textPosition = PSSCommon.Camera.GetActiveCamera().Project(tex1);
                Vector3 tex2 = p + Matrix.AxisX * (Length * 0.5f) + Matrix.AxisY * -0.5f;
                tex2 = PSSCommon.Camera.GetActiveCamera().Project(tex2);
                Matrix4 a = Matrix4.Identity;
                a.AxisW = Matrix.AxisW;
                a.AxisW += new Vector3(0, 0, 0.5f);
                if(AtTop)
                    a.AxisW += Matrix.AxisX * (Length - 1);
                // Three-unit bars get a larger label texture. Height is scaled by the texture's
                // height-to-width ratio to keep its aspect.
                float lengthScale = 0.8f;
                if(Length == 3)
                    lengthScale = 1.5f;
                a.AxisX *= (3f * lengthScale) * MenuTextureScale;
                a.AxisY *= (3f * lengthScale) * MenuTextureScale * ((float)MenuTexture.Height / (float)MenuTexture.Width);
                RenderStateManager.SetDepthWrite(false);
                GameScene.Draw3DTexture(ref a, MenuTexture, 0xFFFFFFFF);
                RenderStateManager.SetDepthWrite(true);
            }

			if(Description != null)
			{
                // Wrap width is the projected screen width of the whole bar.
                float w = PSSCommon.Camera.GetActiveCamera().Project(Matrix.AxisW + Matrix.AxisX * (Length - 0.5f)).X;
                w -= PSSCommon.Camera.GetActiveCamera().Project(Matrix.AxisW + Matrix.AxisX * -0.5f).X;
                {
                    List<string> wordWrap =
                        SpeechBubble.WordWrapText(
                        PSSCommon.LocalisationManager.Translate(Description),
                        Assets.Common.SmallFont, w);

                    Vector3 tex1 = p + Matrix.AxisX * -0.5f + Matrix.AxisY * 0.5f;
                    Vector3 textPosition = PSSCommon.Camera.GetActiveCamera().Project(tex1);
                    Vector3 tex2 = p + Matrix.AxisX * (Length - 0.5f) + Matrix.AxisY * -0.5f;
                    tex2 = PSSCommon.Camera.GetActiveCamera().Project(tex2);
                    if(Height == 1)
                    {
                        Vector3 one = p + Matrix.AxisX * (Length - 1) * 0.5f - Matrix.AxisY * 0.3f;
                        textPosition = PSSCommon.Camera.GetActiveCamera().Project(one);
                    }
                    else
                    {
                        Vector3 one = p + Matrix.AxisX * (Length - 1) * 0.5f;
                        textPosition = PSSCommon.Camera.GetActiveCamera().Project(one);
                        // Two-row bars raise the text block by at least three line heights, so
                        // short descriptions still start at the same height.
                        textPosition.Y -= Assets.Common.SmallFont.GetTextExtents(wordWrap[0]).Y * Math.Max(3, wordWrap.Count);
                    }

                    if(Locked && !BuyNow)
                    {
                        Matrix4 h = Matrix4.Translation(Matrix.AxisW);
                        h.AxisW += new Vector3(0, 0, 0.5f);
                        h.AxisW += Matrix.AxisX * (Length - 1) * 0.5f;
                        h.AxisW -= Matrix.AxisY * 0.5f;
                        // Descriptions longer than three lines get a smaller lock icon.
                        if(wordWrap.Count > 3)
                        {
                            h.AxisX *= 0.5f;
                            h.AxisY *= 0.5f;
                        }
                        else
                        {
                            h.AxisX *= 0.66f;
                            h.AxisY *= 0.66f;
                        }
                        {
                            PSSCommon.RenderStateManager.DisableDepthTest();
                            GameScene.Draw3DTexture(ref h, Assets.Common.LockTexture, 0xFFFFFFFF);
                            PSSCommon.RenderStateManager.EnableDepthTest();
                        }
                    }

                    foreach(string line in wordWrap)
                    {
                        if(line != null)
                        {
                            Assets.Common.SmallFont.DrawCentredText(line,
                                textPosition.X,
                                textPosition.Y, 0.01f, 0xFFFFFFFF, Vector2.One);
                            textPosition.Y += Assets.Common.SmallFont.GetTextExtents(line).Y;
                        }
                    }
                }
                if(BuyNow)
				{
                    Vector3 buyNowPosition = Matrix.AxisW;
                    buyNowPosition += new Vector3(0, 0, 0.5f);
                    buyNowPosition += Matrix.AxisX * (Length - 1) * 0.5f;
                    buyNowPosition -= Matrix.AxisY * 0.5f;
                    Vector3 tex1 = p + Matrix.AxisX * -0.5f + Matrix.AxisY * 0.5f;
                    Vector3 textPosition = PSSCommon.Camera.GetActiveCamera().Project(tex1);
                    Vector3 tex2 = p + Matrix.AxisX * (Length - 0.5f) + Matrix.AxisY * -0.5f;
                    tex2 = PSSCommon.Camera.GetActiveCamera().Project(tex2);
                    textPosition = PSSCommon.Camera.GetActiveCamera().Project(buyNowPosition);
					string text = PSSCommon.LocalisationManager.Translate("%MENU_BUYNOW%");
					Vector2 extents = Assets.Common.MainFont.GetTextExtents(text);
					// The buy-now text is shrunk to 95% of the bar's projected width when needed,
					// never enlarged.
					float scale = Math.Min(1, (tex2.X - tex1.X) * 0.95f / extents.X);
					Assets.Common.MainFont.DrawCentredText(text,
						textPosition.X,
						textPosition.Y, 0.01f, 0xFFFFFFFF, new Vector2(scale, scale));
				}
			}
		}
		else
		{
			// Without a name, the label texture is drawn alone, tinted when the bar is immovable.
			if(!Invisible && MenuTexture != null)
			{
				Matrix4 p = Matrix4.Identity;
				p.AxisW = Matrix.AxisW;
				p.AxisW += new Vector3(0, 0, 0.5f);
				if(AtTop)
					p.AxisW += Matrix.AxisX * (Length - 1);
				{
				RenderStateManager.SetDepthWrite(false);
				GameScene.Draw3DTexture(ref p, MenuTexture, Type == SliderType.Immovable ? 0x810f1fcf : 0xFFFFFFFF);
				RenderStateManager.SetDepthWrite(true);
				}
			}
		}

		if(DraggingTouch != null || FadeOutArrow > 0)
		{
			Matrix4 m = Matrix;
			Vector3 startPos = StartPos + Matrix.AxisX * Length;
			if(SlideDelta < 0)
			{
				startPos = StartPos - Matrix.AxisX;
				m *= Matrix4.RotationZ((float)Math.PI);
			}
			m.AxisW = startPos - Matrix.AxisX * SlideDelta;
			// Arrow opacity falls as the bar nears its end; at offset 0.25 with SlideDelta 1, b
			// becomes 0.75, giving alpha 96. Alpha never exceeds 128 and is also capped by
			// FadeOutArrow.
			float b = ((Matrix.AxisW - StartPos).Dot(Matrix.AxisX)) * SlideDelta;
			if(Steps < 0)
			{
				b = (Math.Abs((Matrix.AxisW - StartPos).Dot(Matrix.AxisX)));
			}
			b = 1f - Math.Max(0, Math.Min(b, 1));
			b = Math.Min(b, FadeOutArrow);
			ls.AmbientCol = (0xFFFFFF | (((uint)(b * 128)) << 24));
			for(int i = 0; i < ls.DirLightCol.Length; i++)
				ls.DirLightCol[i] = (ls.DirLightCol[i] & 0xFFFFFF) | (((uint)(b * 128)) << 24);

			if(Steps == 0)
			{
				// Arrows with alpha of 4 or less are skipped.
				if((ls.AmbientCol >> 24) > 0x4)
					Assets.Common.SlideArrowBG.Render(ref m, ls);
				if((ls.AmbientCol >> 24) > 0x4)
				{
					m = Matrix;
					m.AxisW = startPos - Matrix.AxisX * SlideDelta;
					m.AxisW += new Vector3(0, 0, 0.1f);
					Assets.Common.SlideArrow.Render(ref m, ls);
				}
			}

			if(Steps < 0)
			{
			if((ls.AmbientCol >> 24) > 0x4)
			{

			// Selectors draw a panel and arrow on each side that has a callback; the positions are
			// derived from Steps.
			if(MenuCallbackLeft != null)
			{
				Matrix4 m2 = Matrix4.Translation(Steps + 1.5f, Matrix.AxisW.Y - 0.5f, Matrix.AxisW.Z - 0.5f);
				m2.AxisX *= 4;
				m2.AxisY *= 2;
				uint colWhite = 0xFFFFFF | (((uint)(b * 128)) << 24);
                			GameScene.Draw3DTexture(ref m2,
					Assets.Common.FEBarTextures[51],
					colWhite);
				m = Matrix;
				m.AxisW = StartPos - new Vector3(Steps + 0.5f, 0.5f, -0.1f);
				Assets.Common.SlideArrow.Render(ref m, ls);
			}

			if(MenuCallbackRight != null)
			{
				Matrix4 m2 = Matrix4.Translation(-Steps + 0.5f, Matrix.AxisW.Y - 0.5f, Matrix.AxisW.Z - 0.5f);
				m2.AxisX *= 4;
				m2.AxisY *= 2;
				uint colWhite = 0xFFFFFF | (((uint)(b * 128)) << 24);
				GameScene.Draw3DTexture(ref m2,
					Assets.Common.FEBarTextures[51],
					colWhite);
				m = Matrix;
				m *= Matrix4.RotationZ((float)Math.PI);
				m.AxisW = StartPos - new Vector3(-Steps - 0.5f, 0.5f, -0.1f);
				Assets.Common.SlideArrow.Render(ref m, ls);
			}
			}
			}

			if(Steps > 0)
			{
				if(FadeOutArrow > 0)
				{
				// Stepped bars draw a 5.9-unit-wide strip centred at x = 2.5, faded by
				// FadeOutArrow alone.
				Matrix4 m2 = Matrix4.Translation(2.5f, Matrix.AxisW.Y, Matrix.AxisW.Z);
				m2.AxisX *= 5.9f;
				m2.AxisY *= 0.8f;
				uint colWhite = 0xFFFFFF | (((uint)(FadeOutArrow * 128)) << 24);
				GameScene.Draw3DTexture(ref m2,
					Assets.Common.FEBarTextures[32],
					colWhite);
				}
			}
		}

		if(Medal != GameData.MedalType.None)
		{
			Matrix4 m = Matrix4.Translation(Matrix.AxisW);
			if(AtTop)
				m.AxisW += Matrix.AxisX * (Length - 1 + 0.25f);
			else
				m.AxisW += Matrix.AxisX * 0.33f;
			m.AxisW += Matrix.AxisY * 0.33f;
			m.AxisW += new Vector3(0, 0, 0.5f);
			m.AxisX *= 0.33f;
			m.AxisY *= 0.33f;
            RenderStateManager.DisableDepthTest();
            GameScene.Draw3DTexture(ref m,
				Assets.Common.MedalTextures[(int)Medal - 1],
				0xFFFFFFFF);
			// A perfect medal gets an extra overlay, offset up and right from the medal and
			// narrowed.
			if(MedalPerfect)
			{
				Vector3 bob = m.AxisW + m.AxisX * 0.2f + m.AxisY * 0.25f;
				m.AxisX *= 0.66f;
				m.AxisW = bob;
				GameScene.Draw3DTexture(ref m,
					Assets.Common.FEBarTextures[50],
					0xFFFFFFFF);
			}
			PSSCommon.RenderStateManager.EnableDepthTest();
		}
		else if(Locked && Description == null)
		{
			Matrix4 m = Matrix4.Translation(Matrix.AxisW);
			m.AxisW += new Vector3(0, 0, 0.5f);
			if(Height == 1)
			{
				if(AtTop)
					m.AxisW += Matrix.AxisX * (Length - 1 + 0.25f);
				else
					m.AxisW += Matrix.AxisX * 0.33f;
				m.AxisW += Matrix.AxisY * 0.33f;
				m.AxisX *= 0.33f;
				m.AxisY *= 0.33f;
			}
			else
			{
				m.AxisW += Matrix.AxisX * (Length - 1) * 0.5f;
				m.AxisW -= Matrix.AxisY * 0.5f;
				m.AxisX *= 0.66f;
				m.AxisY *= 0.66f;
			}
			{
				PSSCommon.RenderStateManager.DisableDepthTest();
				GameScene.Draw3DTexture(ref m, Assets.Common.LockTexture, 0xFFFFFFFF);
				PSSCommon.RenderStateManager.EnableDepthTest();
			}
		}
		}

        /// <summary>
        /// Side callbacks win first and close the arrow. Otherwise only the end matching
        /// SlideDirection, reached more than 0.9 from StartPos, queues MenuCallback on the active
        /// MenuScene. Any other end plays a hit sound.
        /// </summary>
        public override void HitEndLimit(bool left)
		{
			if(left && MenuCallbackLeft != null)
			{
				FadeOutArrow = 0;
				MenuCallbackLeft(LevelIndex);
				Assets.Common.MenuSelect.PlayOneShot(false);
				return ;
			}

			if(!left && MenuCallbackRight != null)
			{
				FadeOutArrow = 0;
				MenuCallbackRight(LevelIndex);
				Assets.Common.MenuSelect.PlayOneShot(false);
				return ;
			}

			if(left ^ SlideDelta < 0)
			{
				if((Matrix.AxisW - StartPos).Length() > 0.9f)
				{
					if(HSScene.GetActiveScene() is MenuScene)
					if(MenuCallback != null)
					{
						MenuScene s = HSScene.GetActiveScene() as MenuScene;
						// Special case: Feature not available and Unlock.
						if(MenuCallback != new MenuScene.MenuCallback(s.ShowFeatureNotAvailable) &&
                           MenuCallback != new MenuScene.MenuCallback(s.UnlockAllLevels))
							s.RemoveSliders();
						s.NextMenuTransition = MenuCallback;
						s.NextMenuTransitionParameter = LevelIndex;
						DraggingTouch = null;
						AutoSlide = false;
						if(Name == "Back")
						{
							Assets.Common.BackSelect.PlayOneShot(false);
						}
						else
						{
							Assets.Common.MenuSelect.PlayOneShot(false);
						}
					}
				}
			}
			else
				PlaySound(left ? SliderSounds.HitL : SliderSounds.HitR, false);
			}

		/// <summary>
		/// Two-row bars outside x from 0 to 2 return true without calling the base handler. A new
		/// touch resets tap timing, stops auto-slide and plays a move sound.
		/// </summary>
		override public bool NotifyInitialTouch(TouchManager.Touch touch)
		{
			if(Height == 2)
			{
				if(Matrix.AxisW.X < 0 || Matrix.AxisW.X > 2)
					return true;
			}

			if(OnTouchedMessage != null)
			{
                MenuScene s = HSScene.GetActiveScene() as MenuScene;
                if(s != null)
				    s.ShowDialog(OnTouchedMessage);
			}

			if(DraggingTouch == null && (Type != SliderType.Immovable) && ProcessUpdates)
			{
				TapDetect = 0;
				AutoSlide = false;
				if(Name == "Back")
				{
					Assets.Common.BackMove.PlayOneShot(false);
				}
				else
				{
					Assets.Common.MenuMove.PlayOneShot(false);
				}
			}

			return base.NotifyInitialTouch(touch);
		}

        public override bool IsTransitioning()
        {
            return LeaveDirection != Vector3.Zero || EnterTime > 0;
        }
        public override bool IsTransitioningOut()
        {
            return LeaveDirection != Vector3.Zero;
        }

		/// <summary>
		/// Two-row bars accept touches over a wider area: from -2 to Length+1 on X, and up to 1.5
		/// on Y.
		/// </summary>
		override public void GetTouchBounds(out Vector3 minBounds, out Vector3 maxBounds, out bool boundsAre2D)
		{
			if(Height == 2)
			{
				minBounds = new Vector3(-2, -1 * (Height - 0.5f), -0.5f);
				maxBounds = new Vector3(1 * (Length + (3f/2) - 0.5f), 0.5f + 1, 0.5f);
				boundsAre2D = false;
				return;
			}

			base.GetTouchBounds(out minBounds, out maxBounds, out boundsAre2D);
		}

		/// <summary>
		/// Local box: one unit per cell, centred on the first cell, and extended down by Height
		/// rows.
		/// </summary>
		override public void GetBoundingBox(out Vector3 min, out Vector3 max)
		{
			min = new Vector3(-0.5f, -1 * (Height - 0.5f), -0.5f);
			max = new Vector3(1 * (Length - 0.5f), 0.5f, 0.5f);
		}
		/// <summary>
		/// Pads the local box by 0.1 and adds room for visible arrows before moving it to world
		/// space. Stepped bars also widen X to -0.5..5.5 to cover the strip at 2.5 ± 2.95.
		/// </summary>
		override public void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			min = new Vector3(-0.6f, -1 * (Height - 0.4f), -0.6f);
			max = new Vector3(1 * (Length - 0.4f), 0.6f, 0.6f);
			if(FadeOutArrow > 0)
			{
				if(Steps == 0)
				{
					if(SlideDelta > 0)
						max += new Vector3(1, 0, 0);
					else
						min -= new Vector3(1, 0, 0);
				}
				else if(Steps < 0)
				{
					max += new Vector3(2, 0, 0);
					min -= new Vector3(2, 0, 0);
				}
			}
			min = Matrix.TransformPoint(min);
			max = Matrix.TransformPoint(max);
			if(Steps > 0)
			{
				min.X = Math.Min(min.X, -0.5f);
				max.X = Math.Max(max.X, 5.5f);
			}
			coversEntireScreen = false;
			boundsAre2D = false;
		}

        /// <summary>
        /// Redraws while the bounce plays, or when arrow opacity or light changed this frame.
        /// </summary>
        public override bool NeedsRedraw()
        {
            if(base.NeedsRedraw())
                return true;

            return PrevFadeOutArrow != FadeOutArrow || PrevLight != Light || (AnimBounce > 0);
        }
    }
}
