/*
 * Draws the slide arrows and hole stops of every GameSlider in entity layer 1 whose InFront
 * matches this actor's, so front and back sliders can be drawn in separate layers. Simulate
 * requests a redraw every frame. GetRenderBounds reports the union of the regions those sliders'
 * arrows and hole stops cover, or a zero box when no slider adds to it.
 */
using System;

using Sce.PlayStation.Core;

using PSSCommon;

namespace Tipper
{
	public class GameSliderArrowLayer : Actor
	{
		public bool InFront;
		
		public override void Simulate ()
		{
			base.QueueRedraw();
		}
		
		public override void GetRenderBounds (out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			// Min starts above max, so the first Min/Max calls adopt the slider's values for any
			// coordinates inside ±100. If nothing is merged, min.X stays above max.X and the box
			// is zeroed at the end.
			min = new Vector3( 100, 100, 100 );
			max = new Vector3( -100, -100, -100 );
			coversEntireScreen = false;
			boundsAre2D = false;
		
			foreach( var e in this.World.EntitiesByLayer[1] )
			{
				GameSlider slider = e as GameSlider;
				
				if( slider != null )
				{
					if( slider.InFront == this.InFront )
					{
						if( slider.ShowSlideArrows && slider.ArrowFade > 0.0f )
						{
							Vector3 m_ArrowsMin, m_ArrowsMax;
							bool m_ArrowsCoversEntireScreen, m_ArrowsIs2D;
							slider.GetRenderBounds( out m_ArrowsMin, out m_ArrowsMax, out m_ArrowsCoversEntireScreen, out m_ArrowsIs2D );
							// The arrow region is narrowed to 1.25 either side of
							// DragInitialWorldPoint: along Y for InFront sliders and along X
							// otherwise.
							if( slider.InFront )
							{
								m_ArrowsMin.Y = slider.DragInitialWorldPoint.Y - 1.25f;
								m_ArrowsMax.Y = slider.DragInitialWorldPoint.Y + 1.25f;
							}
							else
							{
								m_ArrowsMin.X = slider.DragInitialWorldPoint.X - 1.25f;
								m_ArrowsMax.X = slider.DragInitialWorldPoint.X + 1.25f;							
							}
							
							min.X = System.Math.Min( m_ArrowsMin.X, min.X );
							min.Y = System.Math.Min( m_ArrowsMin.Y, min.Y );
							min.Z = System.Math.Min( m_ArrowsMin.Z, min.Z );
							max.X = System.Math.Max( m_ArrowsMax.X, max.X );
							max.Y = System.Math.Max( m_ArrowsMax.Y, max.Y );
							max.Z = System.Math.Max( m_ArrowsMax.Z, max.Z );
						}
						
						// A hole limit inside ±0.07 stretches the slider box by 100 units. For
						// InFront sliders, HoleXMin raises max.Y and HoleXMax lowers min.Y; for
						// the others, HoleXMin lowers min.X and HoleXMax raises max.X.
						if( slider.HoleXMin > -0.07f || slider.HoleXMax < 0.07f )
						{
							Vector3 m_ArrowsMin, m_ArrowsMax;
							bool m_ArrowsCoversEntireScreen, m_ArrowsIs2D;
							slider.GetRenderBounds( out m_ArrowsMin, out m_ArrowsMax, out m_ArrowsCoversEntireScreen, out m_ArrowsIs2D );
							if( slider.InFront )
							{
								if( slider.HoleXMin > -0.07f )
									m_ArrowsMax.Y += 100;
								
								if( slider.HoleXMax < 0.07f )
									m_ArrowsMin.Y -= 100;
							}
							else
							{
								if( slider.HoleXMin > -0.07f )
									m_ArrowsMin.X -= 100;
								
								if( slider.HoleXMax < 0.07f )
									m_ArrowsMax.X += 100;
							}
							
							min.X = System.Math.Min( m_ArrowsMin.X, min.X );
							min.Y = System.Math.Min( m_ArrowsMin.Y, min.Y );
							min.Z = System.Math.Min( m_ArrowsMin.Z, min.Z );
							max.X = System.Math.Max( m_ArrowsMax.X, max.X );
							max.Y = System.Math.Max( m_ArrowsMax.Y, max.Y );
							max.Z = System.Math.Max( m_ArrowsMax.Z, max.Z );
						}
					}
				}
			}
				
			if( min.X > max.X )
			{
				min = Vector3.Zero;
				max = Vector3.Zero;
			}
		}
		
		public override void Render ()
		{
			foreach( var e in this.World.EntitiesByLayer[1] )
			{
				GameSlider slider = e as GameSlider;
				
				if( slider != null )
				{
					if( slider.InFront == this.InFront )
					{
						// Arrows are drawn only while ArrowFade is positive, but hole stops are
						// drawn for every matching slider.
						if( slider.ArrowFade > 0.0f )
							slider.RenderArrows();
						
						slider.RenderHoleStops();
					}
				}
			}
		}
		
	}
}
