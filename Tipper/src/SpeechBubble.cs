/*
 * A modal message bubble that grows in, shows word-wrapped text and fades out when dismissed.
 * Callers fill it through AddText, then call Update and Render each frame until finished becomes
 * true. time_in drives the opening animation from 0 to 1. Once the bubble is fully open, a screen
 * press, a button press or, when AllowTip is set, a tip gesture starts time_out. time_out fades
 * the bubble and its buttons and then sets finished.
 */
using PSSCommon;
using Sce.PlayStation.Core;
using static Tipper.Assets;
using System;
using Sce.PlayStation.Core.Graphics;
using System.Collections.Generic;

namespace Tipper
{
	class SpeechBubble
	{
		SimpleFont font;
		float TextHeight;
		List<string>text = new List<string>();
		
		float time_in=0;
		float time_out=0;
		public bool finished = false;
		/// <summary>
		/// When true, a tip motion detected by the active GameScene both performs the tip and
		/// closes the bubble.
		/// </summary>
		public bool AllowTip = false;
		
		public List<SimpleButton> buttons;
		
		public SpeechBubble(bool add_confirm_button = false)
		{
			Common.SpeechBubble.PlayOneShot(false);
			font = Common.SmallFont;
			
			if(add_confirm_button)
			{
				buttons = new List<SimpleButton>();
				
				SimpleButton confirm_button = new SimpleButton();
				// The button starts invisible; it only fades in and responds once the opening
				// animation completes.
				confirm_button.alpha = 0;
				confirm_button.bg = Common.FEBarTextures[30];
				confirm_button.OnPress = ConfirmClicked;
				confirm_button.size = new Vector2(128,128);
				confirm_button.pos = new Vector2(DisplayManager.MainDisplayWidth/2, DisplayManager.MainDisplayHeight/2+64);
				buttons.Add(confirm_button);
			}
		}
		
		void ConfirmClicked()
		{
			
		}
		
		public static List<string> WordWrapText(string in_text, SimpleFont font, float width, bool insert_empty=false)
		{
			return WordWrapText(in_text.Split('\n'), font, width, insert_empty);
		}
		
		public static List<string> WordWrapText(string[]in_text, SimpleFont font, float width, bool insert_empty=false)
		{
			List<string>ret = new List<string>();
			
			for(int x=0; x<in_text.Length; x++)
			{
				string current_text = string.Empty;
				
				// The lookbehind splits after each space or Japanese comma, full stop or
				// exclamation mark. Each break character stays at the end of its word, so joining
				// the words back restores the original line.
				string[] words = System.Text.RegularExpressions.Regex.Split(in_text[x], "(?<=[、。！ ])");
				// A blank source line yields no words and becomes a null entry only when
				// insert_empty is set.
				if(words.Length == 0 || (words.Length == 1 && words[0].Length==0))
				{
					if(insert_empty)
						ret.Add(null);
					continue;
				}
				
				int i = 0;
				while(i<words.Length)
				{
					string s;
					if(current_text.Length == 0)
						s = words[i];
					else
						s = current_text + words[i];
					float w = font.GetTextExtents(s).X;
					// Words are added greedily while the measured width stays under the limit.
					if(w < width)
					{
						i++;
						current_text = s;
					}
					
					else if(current_text.Length == 0)
					{
						i++;
						// A single word too wide for a line is kept whole if it is within 5
						// percent of the width; otherwise it is cut in half by characters. Example
						// with width 600: a word measuring 620 stays whole, while one measuring
						// 700 becomes two lines.
						if(w > width*1.05f)
						{
							ret.Add(s.Substring(0, s.Length/2));
							ret.Add(s.Substring(s.Length/2, s.Length-(s.Length/2)));
						}
						else
							ret.Add(s);
					}
					else
					{
						// The line is full, so it is emitted and the same word is retried on a new
						// line, because i is not advanced here.
						ret.Add(current_text);
						current_text = "";
					}
				}
				if(current_text.Length > 0)
					ret.Add(current_text);
				
				// A null between source lines marks a paragraph gap when insert_empty is set; none
				// is added after the last line.
				if(x < in_text.Length-1)
				{
					if(insert_empty)
						ret.Add(null);
				}
			}
			
			return ret;
		}
		
		public void Update()
		{
			// Opening takes half a second. Closing starts at 0.1 and advances at 4 per second,
			// taking about 0.225 seconds.
			time_in = Math.Min(1, time_in + Time.FrameTime*2.0f);
			
			if(time_out>0)
			{
				time_out = Math.Min(1, time_out + Time.FrameTime*4.0f);
				if(time_out >= 1)
					finished = true;
				if(buttons!=null)
				{
					foreach(SimpleButton b in buttons)
					{
						b.alpha = 1-time_out;
					}
				}
			}
			else
			{
				if(buttons!=null)
				{
					if(time_in >= 1)
					{
						foreach(SimpleButton b in buttons)
						{
							b.alpha = Math.Min(1, b.alpha + Time.FrameTime*4.0f);
						}
					}
				}
			}
			
			if(time_in >= 1)
			{
				if(buttons!=null)
				{
					if(time_out == 0)
					{
						foreach(SimpleButton b in buttons)
						{
							if(b.Update() == true)
							{
								Common.SpeechBubbleOut.PlayOneShot(false);
								// Any positive time_out marks the bubble as closing. Returning
								// here skips the remaining buttons this frame.
								time_out += 0.1f;
								return;
							}
						}
					}
				}
				else
				{
					// For a bubble without buttons, a press anywhere on the display requests a
					// close.
					bool attempt_close = TouchManager.WasPointPressed(new Vector2(0,0), new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight));
					
					if(attempt_close == false && AllowTip)
					{
						GameScene g = HSScene.GetActiveScene() as GameScene;
						if(g != null && g.DetectTipMotionControl() && g.IsTipAllowed(false))
						{
							attempt_close = true;
							// Touch is enabled only around the tip call and then set to false,
							// whatever its earlier value.
							g.World.AllowTouch = true;
							g.Tip();
							g.World.AllowTouch = false;
						}
					}
					
					if(attempt_close == true)
					{
						// This check makes the close sound play only once.
						if(time_out == 0)
						{
							Common.SpeechBubbleOut.PlayOneShot(false);
							time_out += 0.1f;
						}
					}
				}
			}
		}
		
		public void AddText(string in_text)
		{
			AddText(LocalisationManager.Translate(in_text).Split('\n'));
		}
		
		public void AddText(string[] in_text)
		{
			text = WordWrapText(in_text, Common.SmallFont, 600, true); 
			
			// Null entries count as the height of "m", so each gap takes one line's height.
			foreach(string s in text)
				if(s == null)
					TextHeight += font.GetTextExtents("m").Y;
				else
					TextHeight += font.GetTextExtents(s).Y;
		}
		
		public void Render()
		{
			SimpleFont font = Common.SmallFont;
			
			float width_scale = 2.0f;
			
			float img_t = 1-time_in;
			// An ease with overshoot: t = 1 - time_in, and img_t = 1 - (3t³ - 2t²). Example: at
			// time_in 0.5, t = 0.5 and img_t = 1.125, before settling to 1.
			img_t = (1 + width_scale) * img_t * img_t * img_t - width_scale * img_t * img_t;
			img_t = 1 - img_t;
			
			float img_scale = 0.5f + img_t * 0.5f;
			
			HSTexture img = Common.FEBarTextures[42];
			// Width grows from half to full size while height grows from zero, so the bubble
			// stretches up from a fixed bottom edge 0.35 image heights below screen centre.
			float width = (float)img.Width * 0.7f * img_scale;
			float height = (float)img.Height * 0.7f * img_t;
			
			
			// Alpha falls from 255 to 0 as time_out rises, and the colour stays white.
			GameScene.Draw2DTexture(DisplayManager.MainDisplayWidth/2 - width/2,
				DisplayManager.MainDisplayHeight/2 + (float)img.Height*0.35f - height,
				width, height, img, (uint)((1.0f-time_out)*255)<<24 | 0xffffff);
			
			
			if(img_scale > 0)
			{
				float x = DisplayManager.MainDisplayWidth/2;
				// The text block starts 206.5 scaled pixels below the bubble top and is moved up
				// by half its total height, so it is centred on that point.
				float y = DisplayManager.MainDisplayHeight/2 + (float)img.Height*0.35f - height + 206.5f*img_t;
				y -= TextHeight*0.5f*img_t;
				
				foreach(string t in text)
				{
					if(t != null)
					{
						// The same scale factors are used for measuring and drawing, so the
						// horizontal centring matches the drawn size.
						Vector2 text_ext = font.GetTextExtents(t, img_t, img_t/img_scale);
						font.DrawText(t,
							x - text_ext.X / 2,
							y,
							0.01f,
							(uint)((1.0f-time_out)*255)<<24 | 0xffffff,
							img_t,
							img_t/img_scale);
						y += text_ext.Y;
					}
					else
					{
						y += font.GetTextExtents("m", img_t, img_t/img_scale).Y;
					}
				}
			}
			
			if(buttons!=null)
			{
				foreach(SimpleButton b in buttons)
				{
					b.Render();
				}
			}
		}
	}
}
