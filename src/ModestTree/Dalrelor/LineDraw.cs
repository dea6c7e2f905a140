/*
 * Stamps a brush shape along a straight line into a row-major Color32 buffer. A LineDrawBrush
 * turns a texture, either a generated circle or a loaded image, into lists of pixel offsets from
 * its centre: all opaque pixels, plus for each side the opaque pixels whose neighbour on that side
 * is transparent or outside the texture. DrawLine stamps the full brush once at the start, then at
 * each step stamps only the edge facing the direction of movement, since the previous stamp
 * already covers the rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
	public class LineDraw
	{
		public class LineDrawBrush : IDisposable
		{
			private Texture2D _texture;

			public LineDrawBrush(Texture2D texture)
			{
				_texture = texture;
				CreateEdges(texture);
			}

			public LineDrawBrush(LineDrawBrush copy)
			{
				// Copies the pixels into a new texture, so the copy keeps working after the source
				// brush is disposed.
				_texture = new Texture2D(copy._texture.width, copy._texture.height);
				_texture.SetPixels32(copy._texture.GetPixels32());
				_texture.Apply();
				CreateEdges(_texture);
			}

			public IntVector2[] TopEdge { get; private set; }
			public IntVector2[] BottomEdge { get; private set; }
			public IntVector2[] LeftEdge { get; private set; }
			public IntVector2[] RightEdge { get; private set; }
			public IntVector2[] FillEdge { get; private set; }
			public int BrushWidth { get; private set; }
			public int BrushHeight { get; private set; }

			/// <summary>
			/// The texture is two pixels wider than size, and the circle radius is size/2 rounded
			/// up; for example, size 5 makes a 7x7 texture with radius 3.
			/// </summary>
			public static LineDrawBrush Create(int size)
			{
				var textureSize = size + 2;
				var texture = new Texture2D(textureSize, textureSize);
				DrawCircle(texture, textureSize, textureSize, (int) Math.Ceiling((double) size / 2), Color.black,
					new Color(0f, 0f, 0f, 0f));
				return new LineDrawBrush(texture);
			}

			private static void DrawCircle(Texture2D texture, int cx, int cy, int radius, Color color, Color alpha)
			{
				for (var x = 0; x < cx; x++)
				{
					for (var y = 0; y < cy; y++)
					{
						// cx and cy are the texture size, so the centre lies at half of each, for
						// example (3.5,3.5) on 7x7; a pixel is opaque when its integer coordinates
						// lie closer than radius to that centre.
						double dx = cx / 2f - x;
						double dy = cy / 2f - y;
						if (Math.Sqrt(dx * dx + dy * dy) < radius)
						{
							texture.SetPixel(x, y, color);
						}
						else
						{
							texture.SetPixel(x, y, alpha);
						}
					}
				}
			}

			private void CreateEdges(Texture2D texture)
			{
				TopEdge = new IntVector2[texture.width];
				BottomEdge = new IntVector2[texture.width];
				LeftEdge = new IntVector2[texture.height];
				RightEdge = new IntVector2[texture.height];
				// The size must be set before the edge lists are built, because CheckPixel
				// bounds-checks against it.
				BrushWidth = texture.width;
				BrushHeight = texture.height;
				CreateEdgeLists();
			}

			public void Dispose()
			{
				// Destroys the brush's texture, including one handed to the first constructor.
				UnityEngine.Object.Destroy(_texture);
			}

			private bool CheckPixel(int x, int y)
			{
				// Out-of-range pixels count as transparent, so opaque pixels on the texture border
				// become edges.
				return x >= 0 && x < BrushWidth && y >= 0 && y < BrushHeight &&
				       _texture.GetPixel(x, y).a != 0f;
			}

			private void CreateEdgeLists()
			{
				var fillEdge = new List<IntVector2>();
				var leftEdge = new List<IntVector2>();
				var rightEdge = new List<IntVector2>();
				var bottomEdge = new List<IntVector2>();
				var topEdge = new List<IntVector2>();
				// Offsets are relative to half the size using integer division; on a 7x7 texture,
				// pixel (3,3) becomes (0,0) and (0,3) becomes (-3,0).
				var midCoords = new IntVector2(BrushWidth / 2, BrushHeight / 2);
				for (var x = 0; x < BrushWidth; x++)
				{
					for (var y = 0; y < BrushHeight; y++)
					{
						if (!CheckPixel(x, y)) continue;
						fillEdge.Add(new IntVector2(x, y) - midCoords);
						if (!CheckPixel(x - 1, y))
						{
							leftEdge.Add(new IntVector2(x, y) - midCoords);
						}

						if (!CheckPixel(x + 1, y))
						{
							rightEdge.Add(new IntVector2(x, y) - midCoords);
						}

						// Bottom means the y-1 neighbour and top means the y+1 neighbour.
						if (!CheckPixel(x, y - 1))
						{
							bottomEdge.Add(new IntVector2(x, y) - midCoords);
						}

						if (!CheckPixel(x, y + 1))
						{
							topEdge.Add(new IntVector2(x, y) - midCoords);
						}
					}
				}

				FillEdge = fillEdge.ToArray();
				LeftEdge = leftEdge.ToArray();
				RightEdge = rightEdge.ToArray();
				BottomEdge = bottomEdge.ToArray();
				TopEdge = topEdge.ToArray();
			}
		}

		public static LineDrawBrush ReadBrushFromFile(string filename)
		{
			var bytes = System.IO.File.ReadAllBytes(filename);
			// LoadImage replaces the 0x0 size with the decoded image's size.
			var texture = new Texture2D(0, 0);
			texture.LoadImage(bytes);
			return new LineDrawBrush(texture);
		}

		public static RectInt DrawLine(Color32[] pixelData, LineDrawBrush brush, Color32 color, int startX, int startY,
			int endX, int endY, int width, int height)
		{
			var dx = Math.Abs(endX - startX);
			var dy = Math.Abs(endY - startY);
			var incX = Math.Sign(endX - startX);
			var incY = Math.Sign(endY - startY);
			// Moving toward larger x uses the right edge and any other case uses the left; moving
			// toward larger y uses the top edge.
			var horizontalEdges = incX > 0 ? brush.RightEdge : brush.LeftEdge;
			var verticalEdges = incY > 0 ? brush.TopEdge : brush.BottomEdge;
			var x = startX;
			var y = startY;

			//Draw the full brush at the start position
			DrawBrushInternal(pixelData, brush.FillEdge, color, x, y, width, height);

			//Bresenham Line Algorithm but can draw with line brush texture
			if (dx > dy)
			{
				// Example: (0,0) to (4,2) gives dx 4, dy 2, num 2; num passes dx at x 2 and at x
				// 4, stepping y each time, so the line ends at (4,2).
				var num = dx - dy;
				for (var i = 0; i < dx; i++)
				{
					x += incX;
					DrawBrushInternal(pixelData, horizontalEdges, color, x, y, width, height);
					num += dy;
					if (num <= dx) continue;
					num -= dx;
					y += incY;
					DrawBrushInternal(pixelData, verticalEdges, color, x, y, width, height);
				}
			}
			else
			{
				// This y-major branch also runs when dx equals dy; a zero-length line draws only
				// the start stamp.
				var num = dy + dx;
				for (var i = 0; i < dy; i++)
				{
					y += incY;
					DrawBrushInternal(pixelData, verticalEdges, color, x, y, width, height);
					num += dx;
					if (num <= dy) continue;
					num -= dy;
					x += incX;
					DrawBrushInternal(pixelData, horizontalEdges, color, x, y, width, height);
				}
			}

			//Calculate dirty square (rectangle) with the drawn data
			return new RectInt
			{
				xMin = Mathf.Clamp(Math.Min(startX, endX) - brush.BrushWidth / 2 - 2, 0, width),
				yMin = Mathf.Clamp(Math.Min(startY, endY) - brush.BrushHeight / 2 - 2, 0, height),
				xMax = Mathf.Clamp(Math.Max(startX, endX) + brush.BrushWidth / 2 + 2, 0, width),
				yMax = Mathf.Clamp(Math.Max(startY, endY) + brush.BrushHeight / 2 + 2, 0, height)
			};
		}

		/// <summary>
		/// Writes the colour outright at each offset from (x,y), skipping any pixel outside the
		/// buffer.
		/// </summary>
		private static void DrawBrushInternal(Color32[] pixelData, IntVector2[] edgeVectors, Color32 color, int x, int y,
			int width, int height)
		{
			foreach (var edge in edgeVectors)
			{
				var posX = x + edge.x;
				var posY = y + edge.y;
				if (posX < 0 || posX >= width || posY < 0 || posY >= height) continue;
				pixelData[width * posY + posX] = color;
			}
		}
	}
}
