/*
 * Keeps one paint layer as a CPU-side Color32 buffer, draws strokes and flood fills into it
 * through LineDraw and FloodFill, and copies it into a Texture2D shown by an IMgRawImage only when
 * Repaint is called. A stroke runs StartDrawing, then Draw for each point, then AddTransaction to
 * record it or DiscardTransaction to drop it, then EndDrawing. Each recorded stroke is stored as
 * an ImageLayerTransaction of normalized points in an undoable list. Every add or remove event
 * from that list rebuilds the buffer by replaying all stored strokes in order, then repaints.
 */
using System;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class ImageLayer : DisposableCollectorBase
    {
        public class Factory : PlaceholderFactory<ImageLayer>
        {
        }
        public enum DrawTool
        {
            Brush,
            Eraser,
            Fill
        }

        /// <summary>
        /// Fully transparent; it wipes the buffer and fills new empty textures, and it matches the
        /// default value of a fresh Color32 array.
        /// </summary>
        private readonly Color32 _alphaColor = new Color32(0, 0, 0, 0);
        private readonly UndoableFactory _undoableFactory;
        private readonly UndoWrapper _undoWrapper;
        /// <summary>
        /// Recorded strokes; the count drives IsModified, and the add and remove events trigger a
        /// full rebuild.
        /// </summary>
        private readonly UndoableList<ImageLayerTransaction> _transactions;
        /// <summary>
        /// Normalized points of the stroke in progress; AddTransaction copies them, and
        /// AddTransaction or DiscardTransaction clears them.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector2> _normalizedCoordinates = new System.Collections.Generic.List<Vector2>();
        public static Color32 ColorWhite = new Color32(255, 255, 255, 255);
        private int _width, _height;
        private Color32 _paintColor;
        /// <summary>
        /// Row-major buffer with index y * Width + x; all drawing writes here, and Repaint copies
        /// it into the texture.
        /// </summary>
        private Color32[] _pixelData;
        private IMgRawImage _rawImage;
        private Texture2D _rawImageTexture;
        private LineDraw.LineDrawBrush _brush;
        /// <summary>
        /// Dirty bounds of the current stroke; each segment grows them, and a fill replaces them.
        /// </summary>
        private RectInt _drawRect;
        /// <summary>
        /// Pixel end of the previous segment; null means the next segment starts a new stroke at
        /// its own point.
        /// </summary>
        private IntVector2? _lastCoords;
        private DrawTool _drawTool;
        /// <summary>
        /// _textureAllocated is true only while the current texture was made by NewEmptyTexture,
        /// and it decides whether SetTexture and Dispose destroy it.
        /// </summary>
        private bool _hasData, _drawingStarted, _textureAllocated;
        
        //Save State Members
        private IntVector2? _savedLastCoords;
        /// <summary>
        /// Copies of the stroke state taken by SaveState, so FullRedraw can replay history and then
        /// restore a stroke in progress.
        /// </summary>
        private LineDraw.LineDrawBrush _savedBrush;
        private DrawTool _savedDrawTool;
        private RectInt _savedRectInt = new RectInt();
        /// <summary>
        /// Null until SaveState first runs.
        /// </summary>
        private Vector2[] _savedCoords;
        private bool _savedDrawingState;

        /// <summary>
        /// Zero when no texture is set; otherwise the texture's own dimensions.
        /// </summary>
        public Vector2 Size
        {
            get
            {
                if (_rawImageTexture == null)
                {
                    return Vector2.zero;
                }
                
                return new Vector2(_rawImageTexture.width, _rawImageTexture.height);
            }
        }
        public ImageLayer(UndoableFactory undoableFactory, UndoWrapper undoWrapper)
        {
            _undoableFactory = undoableFactory;
            _undoWrapper = undoWrapper;
            _transactions = _undoableFactory.CreateList<ImageLayerTransaction>();
            // The handlers run for every addition or removal the list reports, including those
            // from undo and redo; AddTo registers each subscription with this layer.
            _transactions.AddStream.Subscribe(TransactionRedo).AddTo(this);

            _transactions.RemoveStream.Subscribe(TransactionUndo).AddTo(this);
        }

        public void Initialize(IMgRawImage rawImage, int width, int height)
        {
            _paintColor = UnityEngine.Random.ColorHSV();
            SetTexture(NewEmptyTexture(width,height));
            _textureAllocated = true;
            SetRawImage(rawImage);
        }

        /// <summary>
        /// Composites this layer over the given buffer: each pixel with any alpha replaces the
        /// target pixel outright, with no blending, and fully transparent pixels leave the target
        /// unchanged. Both buffers must have the same length.
        /// </summary>
        public void ApplyTo(Color32[] pixels)
        {
            Assert.That(pixels.Length == _pixelData.Length);
            for (int i = 0; i < pixels.Length; i++)
            {
                if (_pixelData[i].a > 0)
                {
                    pixels[i] = _pixelData[i];
                }
            }
        }
        public void Initialize(IMgRawImage rawImage, Texture2D texture)
        {
            // The colour is set before SetTexture because an imported readable texture is
            // recoloured with it.
            _paintColor = UnityEngine.Random.ColorHSV();
            SetTexture(texture, false); //: don't set empty texture since we have a texture to import
            SetRawImage(rawImage);
        }
        
        public int Width { get { return _width; } }
        public int Height { get { return _height; } }
        /// <summary>
        /// True once any stroke is recorded; ClearTransactions makes it false again.
        /// </summary>
        public bool IsModified { get { return _transactions.Count > 0; } }
        public bool HasData { get { return _hasData; } set { _hasData = value; } }
        public IMgRawImage RawImage { get { return _rawImage; } set { SetRawImage(value); } }
        public Texture2D Texture { get { return _rawImageTexture; }
            set
            {
                // A texture set through this property is treated as an import that the layer does
                // not own, and it is recoloured if readable.
                SetTexture(value, false);
                if (value != null)
                {
                    value.name = "Drawing Layers";
                }
            }  }
        public Color32 Color { get { return _paintColor; } set { _paintColor = value; } }

        /// <summary>
        /// Handles a transaction leaving the list: a null item is ignored; otherwise the stroke in
        /// progress ends, the buffer is rebuilt from the remaining transactions, and the result is
        /// pushed to the texture.
        /// </summary>
        private void TransactionUndo(ImageLayerTransaction transaction)
        {
            if (transaction == null) return;
            EndDrawing();
            FullRedraw();
            Repaint();
        }

        /// <summary>
        /// Same rebuild as TransactionUndo, run for each add event from the list.
        /// </summary>
        private void TransactionRedo()
        {
            EndDrawing();
            FullRedraw();
            Repaint(); 
        }

        /// <summary>
        /// Destroys the old texture if the layer owns it, sizes the buffer from the new texture,
        /// and for an imported readable texture recolours its opaque pixels into the buffer. A null
        /// texture only detaches the image and leaves the size and buffer as they were.
        /// </summary>
        private void SetTexture(Texture2D texture ,bool emptyTexture = true)
        {
            if (_textureAllocated && _rawImageTexture != null)
            {
                UnityEngine.Object.Destroy(_rawImageTexture);    
            }
            if (texture == null)
            {
                _rawImageTexture = null;
                if (_rawImage != null)
                {
                    _rawImage.Texture = null;
                }

                return;
            }
            _width = texture.width;
            _height = texture.height;
            // The new buffer starts fully transparent, matching what NewEmptyTexture wrote; an
            // unreadable import also leaves it transparent, because its pixels cannot be read.
            _pixelData = new Color32[Width*Height];
            if (texture.isReadable && !emptyTexture)
            {
                SanitizeTextureData(texture);
            }

            _rawImageTexture = texture;
            if (_rawImage != null)
            {
                _rawImage.Texture = _rawImageTexture;
            }

            // _hasData is raised here only for imports; an empty texture leaves the flag as it
            // was.
            if (!emptyTexture)
            {
                _hasData = true;
            }

            // Any texture set through here is treated as not owned; Initialize marks one just made
            // by NewEmptyTexture as owned afterwards, so Dispose destroys only that one.
            _textureAllocated = false;
        }

        /// <summary>
        /// Recolours the texture in place and mirrors the result into the buffer; both have the
        /// same pixel count because SetTexture sized the buffer from this texture.
        /// </summary>
        private void SanitizeTextureData(Texture2D texture)
        {
            Color32[] buffer = SanitizeColors(texture);
            texture.SetPixels32(buffer);
            texture.Apply();
            Array.Copy(buffer, _pixelData, _pixelData.Length);
        }

        /// <summary>
        /// Turns every pixel with any alpha into the paint colour, alpha included, and keeps fully
        /// transparent pixels, so an image becomes a one-colour mask of its shape; for example,
        /// (10,20,30,128) becomes _paintColor.
        /// </summary>
        private Color32[] SanitizeColors(Texture2D texture)
        {
            Color32[] buffer = texture.GetPixels32();
            
            for (int i = 0; i < buffer.Length; i++)
            {
                if(buffer[i].a != 0)
                {
                    buffer[i] = _paintColor;
                }
            }
            return buffer;
        }

        /// <summary>
        /// Tints the target white and attaches the current texture if one exists; rawImage must not
        /// be null.
        /// </summary>
        private void SetRawImage(IMgRawImage rawImage)
        {
            _rawImage = rawImage;
            _rawImage.Color = ColorWhite;
            if (_rawImageTexture != null)
            {
                _rawImage.Texture = _rawImageTexture;
            }
        }

        public override void Dispose()
        {
            if (_textureAllocated && _rawImageTexture != null)
            {
				//need to call destroy and set to null to dispose of native resources
				//GC resources will still be around until GC is called.
                UnityEngine.Object.Destroy(_rawImageTexture);
                _rawImageTexture = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Builds a layer that shares this layer's Texture2D instance but has an empty history.
        /// Initializers run in order, so Color is set before Texture recolours the texture, and
        /// RawImage comes last to receive it. The copy does not own the shared texture, so its
        /// Dispose leaves the texture alive.
        /// </summary>
        public ImageLayer CopyLayerData(IMgRawImage rawImage)
        {
            return new ImageLayer(_undoableFactory, _undoWrapper)
            {
                Color = _paintColor,
                Texture = _rawImageTexture,
                RawImage = rawImage,
                HasData = _hasData
            };
        }

        /// <summary>
        /// Makes an RGBA32 texture with mipmaps in linear colour space, cleared to transparent, and
        /// flags it as owned.
        /// </summary>
        private Texture2D NewEmptyTexture(int width, int height)
        {
            var tex = new Texture2D(width,height,TextureFormat.RGBA32,true,true);
            var pixels = tex.GetPixels32();
            ArrayUtils.MemorySet(pixels, _alphaColor);
            tex.SetPixels32(pixels);
            tex.Apply();
            _textureAllocated = true;
            return tex;
        }

        /// <summary>
        /// Wipes only the buffer; the texture keeps its pixels until the next Repaint.
        /// </summary>
        public void ClearTexture()
        {
            ArrayUtils.MemorySet(_pixelData,_alphaColor);
        }

        public void StartDrawing(Vector2 coords, DrawTool drawTool, LineDraw.LineDrawBrush brush)
        {
            var pixel = DenormalizeCoordinates(coords);
            // With no previous point, the first segment has zero length and stamps the brush once;
            // if EndDrawing was not called, the new stroke is instead joined to the last point.
            if (!_lastCoords.HasValue)
            {
                _lastCoords = pixel;
            }
            // AddTransaction copies this brush, so a brush must be given even for Fill.
            _brush = brush;
            _drawTool = drawTool;
            SetDrawRectDefaults(pixel);
            // A fill happens once, here, and its bounds become the dirty rect; Draw ignores later
            // points for this tool.
            if (drawTool == DrawTool.Fill)
            {
                _drawRect = FloodFill.ScanlineFill(_pixelData, pixel, new IntVector2(Width, Height), _paintColor);
            }
            else
            {
                DrawLine(_lastCoords.Value, _paintColor);
            }

            _normalizedCoordinates.Add(coords);
            _drawingStarted = true;
        }

        /// <summary>
        /// Collapses the dirty rect to an empty rect at the start pixel.
        /// </summary>
        private void SetDrawRectDefaults(IntVector2 pixel)
        {
            _drawRect.xMin = pixel.x;
            _drawRect.yMin = pixel.y;
            _drawRect.xMax = pixel.x;
            _drawRect.yMax = pixel.y;
        }

        /// <summary>
        /// The colour override lets FullRedraw replay a stroke in its recorded colour.
        /// </summary>
        public void Draw(Vector2 normalizedCoords, Color32? color = null)
        {
            if (_drawTool == DrawTool.Fill || !_drawingStarted)
            {
                return;
            }
            _normalizedCoordinates.Add(normalizedCoords);
            var pixels = DenormalizeCoordinates(normalizedCoords);
            DrawLine(pixels, color ?? _paintColor);
        }
        

        /// <summary>
        /// Draws from the last point to this pixel, grows the dirty rect by the segment's bounds,
        /// and makes this pixel the start of the next segment.
        /// </summary>
        private void DrawLine(IntVector2 pixels, Color32 drawColor)
        {
            if (!_lastCoords.HasValue)
            {
                _lastCoords = pixels;
            }
            var coords = _lastCoords.Value;
            var updatedRect = LineDraw.DrawLine(_pixelData, _brush, drawColor, coords.x, coords.y, pixels.x, pixels.y, _width, _height);
            _drawRect.xMin = Math.Min(_drawRect.xMin, updatedRect.xMin);
            _drawRect.yMin = Math.Min(_drawRect.yMin, updatedRect.yMin);
            _drawRect.xMax = Math.Max(_drawRect.xMax, updatedRect.xMax);
            _drawRect.yMax = Math.Max(_drawRect.yMax, updatedRect.yMax);
            _lastCoords = pixels;
        }

        /// <summary>
        /// Leaves the recorded points in place; AddTransaction or DiscardTransaction must handle
        /// them.
        /// </summary>
        public void EndDrawing()
        {
            _lastCoords = null;
            _brush = null;
            _drawingStarted = false;
        }

        /// <summary>
        /// Apply(true) also rebuilds the mipmaps; a texture must be set.
        /// </summary>
        public void Repaint()
        {
            _rawImageTexture.SetPixels32(_pixelData);
            _rawImageTexture.Apply(true);
        }

        public void AddTransaction()
        {
            // An empty stroke records nothing, so every stored transaction holds at least one
            // point.
            if (_normalizedCoordinates.Count <= 0)
            {
                return;
            }

            var undoCommand = _undoWrapper.Start("Image drawing");
            // The brush is copied so the transaction keeps its own texture; _brush must still be
            // set, so this runs before EndDrawing.
            _transactions.Add(new ImageLayerTransaction(
                new LineDraw.LineDrawBrush(_brush), 
                _paintColor, 
                _drawRect, 
                _normalizedCoordinates, 
                _drawTool));
            undoCommand.Commit();

            _normalizedCoordinates.Clear();
            _hasData = true;
        }

        public void DiscardTransaction()
        {
            _normalizedCoordinates.Clear();
        }

        public void ClearTransactions()
        {
            // The clear runs inside a named undo step that is closed when the using block disposes
            // it.
            using (_undoWrapper.Start("Cleared drawings"))
            {
                _transactions.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the buffer from scratch by replaying every transaction in list order, which
        /// matters because a fill's extent depends on the strokes drawn before it. It does not
        /// touch the texture, so callers follow it with Repaint.
        /// </summary>
        public void FullRedraw()
        {
            // Stashes and resets the stroke in progress, so each replayed stroke starts
            // unconnected; RestoreState puts the stroke back afterwards.
            SaveState();
            ClearTexture();
            var paintColor = _paintColor;
            foreach (var imageLayerTransaction in _transactions)
            {
                _paintColor = imageLayerTransaction.Color;
                // Index 0 exists because AddTransaction never stores an empty stroke; the loop
                // below then draws from index 0 again as a zero-length segment.
                StartDrawing(imageLayerTransaction.NormalizedCoords[0], imageLayerTransaction.DrawTool, imageLayerTransaction.Brush);
                for (int i = 0; i < imageLayerTransaction.NormalizedCoords.Length; i++)
                {
                    Draw(imageLayerTransaction.NormalizedCoords[i], imageLayerTransaction.Color);
                }

                // Drops the points that StartDrawing and Draw appended during replay so they do
                // not accumulate, and EndDrawing breaks the line before the next stroke.
                DiscardTransaction();
                EndDrawing();
            }
            _paintColor = paintColor;
            RestoreState();
        }

        /// <summary>
        /// Must follow SaveState, because before any SaveState the saved points are null.
        /// </summary>
        public void RestoreState()
        {
            _lastCoords = _savedLastCoords;
            _brush = _savedBrush;
            _drawTool = _savedDrawTool;
            _drawRect = _savedRectInt;
            
            _normalizedCoordinates.Clear();
            _normalizedCoordinates.AddRange(_savedCoords);

            _drawingStarted = _savedDrawingState;
        }
        /// <summary>
        /// Copies the stroke state aside and resets the live fields to a fresh stroke with the
        /// Brush tool and no points.
        /// </summary>
        public void SaveState()
        {
            _savedLastCoords = _lastCoords;
            _savedBrush = _brush;
            _savedDrawTool = _drawTool;
            _savedRectInt = _drawRect;
            _savedCoords = _normalizedCoordinates.ToArray();
            _savedDrawingState = _drawingStarted;
            
            _lastCoords = null;
            _brush = null;
            _drawTool = DrawTool.Brush;
            _drawRect = new RectInt();
            _normalizedCoordinates.Clear();
            _drawingStarted = false;

        }

        public void HideLayer()
        {
            _rawImage.gameObject.SetActive(false);
        }

        public void ShowLayer()
        {
            _rawImage.gameObject.SetActive(true);
        }

        public void ToggleVisibility()
        {
            // Switches on activeSelf, so only the GameObject's own flag is used, not its parents'.
            if (_rawImage.gameObject.activeSelf)
            {
                HideLayer();
            }
            else
            {
                ShowLayer();
            }
        }
        /// <summary>
        /// Divides by the layer size and clamps to [0,1]; a zero-size layer gives (0,0). Example:
        /// pixel (25,50) on a 100x200 layer gives (0.25,0.25).
        /// </summary>
        public Vector2 NormalizeCoordinates(IntVector2 pixel)
        {
            if (Width == 0 || Height == 0)
            {
                return Vector2.zero;
            }
            return new Vector2(Mathf.Clamp01((float)pixel.x / Width), Mathf.Clamp01((float)pixel.y/ Height));
        }

        /// <summary>
        /// Floors into pixel space; 0.255 on a 100-wide layer gives 25. A value of exactly 1 gives
        /// Width, one past the last column: line drawing clips it per pixel, but ScanlineFill
        /// throws ArgumentException for it.
        /// </summary>
        private IntVector2 DenormalizeCoordinates(Vector2 normalized)
        {
           return new IntVector2(Mathf.FloorToInt(normalized.x * Width),Mathf.FloorToInt(normalized.y * Height));
        }
    }

    /// <summary>
    /// Snapshot of one stroke for replay; the points are copied into an array, so clearing the live
    /// list after recording leaves the snapshot intact.
    /// </summary>
    public class ImageLayerTransaction
    {
        /// <summary>
        /// Stored as Color; it converts implicitly from and back to Color32.
        /// </summary>
        public Color Color;
        public RectInt DrawRect;
        public LineDraw.LineDrawBrush Brush;
        public Vector2[] NormalizedCoords;
        public ImageLayer.DrawTool DrawTool;

        public ImageLayerTransaction(LineDraw.LineDrawBrush brush, Color color, RectInt drawRect, System.Collections.Generic.List<Vector2> coords, ImageLayer.DrawTool drawTool)
        {
            Brush = brush;
            Color = color;
            NormalizedCoords = coords.ToArray();
            DrawTool = drawTool;
            DrawRect = drawRect;
        }
    }
}
