/*
 * Exposes one hit point view to the Teak scripting layer as a player object whose edits are
 * batched rather than applied at once. Each property setter writes into one shared
 * HitPointChangeData, either on the hit point itself or in a per-layer entry inside its
 * LayerChanges list, and then calls RegisterChangeToScene. That call queues this object with the
 * TeakScene once per batch. SubmitChange later hands the batch to the StateManager and starts a
 * fresh one. Getters read a pending value first and fall back to what the view currently shows.
 * Nested layer wrappers are created lazily, cached by layer id, and write into the parent's batch
 * rather than their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Scriptable wrapper around a HitPointView. Position and rotation edits are applied
    /// immediately through SetWorld. All other edits wait in _change until SubmitChange runs. The
    /// legacy single-background, single-text and single-line properties map onto the first layer of
    /// the matching type.
    /// </summary>
    [TeakAttribute("Decorator", "Gizmos")]
    public class TeakHitPoint : ITeakPlayerObject, ITeakTransform, IDisposable
    {
        #region Factories

        /// <summary>
        /// Zenject placeholder factory that builds a TeakHitPoint for a given HitPointView; the
        /// constructor's other dependencies are injected by the container.
        /// </summary>
        public class Factory : PlaceholderFactory<HitPointView, TeakHitPoint> { }

        /// <summary>
        /// Wrapper for one text layer of the parent hit point. Reads prefer this layer's pending
        /// entry in the parent's batch and otherwise fall back to the TextLayerView. Writes create
        /// that entry on demand and queue the parent with the scene.
        /// </summary>
        public class TeakHitPointTextLayer : TeakHitPointLayer
        {
            /// <summary>
            /// Kept as the concrete view type, so text-only values and the LayerId used to match
            /// change entries can be read without casting the base ILayerView.
            /// </summary>
            private HitPointView.TextLayerView _textLayerView;

            public TeakHitPointTextLayer(HitPointView.TextLayerView textLayerView, TeakHitPoint parent) : base(textLayerView, parent)
            {
                _textLayerView = textLayerView;
            }

            /// <summary>
            /// X, Y, Width, Height and Rotation are write-only here: there is no getter, so a
            /// script cannot read back the current rect through this wrapper.
            /// </summary>
            public float X
            {
                set
                {
                    GetLayerChangeData().X = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Y
            {
                set
                {
                    GetLayerChangeData().Y = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Width
            {
                set
                {
                    GetLayerChangeData().Width = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Height
            {
                set
                {
                    GetLayerChangeData().Height = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Rotation
            {
                set
                {
                    GetLayerChangeData().Rotation = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Falls back to the view whenever no entry exists for this layer or the entry's Text
            /// is still null. An entry created for another property therefore does not hide the
            /// current text.
            /// </summary>
            public string Text
            {
                get
                {
                    {
                        // Text is a reference type, so null, not a HasValue check, marks "not set
                        // in this batch". As a consequence, a pending value of null cannot be told
                        // apart from no edit.
                        if (TryGetLayerChangeData(out var change) && change.Text != null)
                        {
                            return change.Text;
                        }
                    }

                    return _textLayerView.Text;
                }
                // Assigning null records null in the entry, and the getter then treats it as unset
                // and returns the view's text.
                set
                {
                    GetLayerChangeData().Text = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Colour is nested inside FontSettings, so the getter needs both the settings object
            /// and its nullable Color to be present before it uses the pending value.
            /// </summary>
            public Color TextColor
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change))
                        {
                            if (change.FontSettings?.Color != null)
                            {
                                return change.FontSettings.Color.Value;
                            }
                        }
                    }

                    return _textLayerView.TextColor;
                }
                set
                {
                    var change = GetLayerChangeData();

                    // Creates FontSettings only when missing, so a Color written here does not
                    // discard other font settings already pending in the same batch.
                    change.FontSettings ??= new FontSettings();

                    change.FontSettings.Color = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public TextAnchor TextAnchor
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.TextAnchor != null)
                        {
                            return change.TextAnchor.Value;
                        }
                    }

                    return _textLayerView.TextAnchor;
                }
                set
                {
                    GetLayerChangeData().TextAnchor = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Same pending-then-view lookup as TextAnchor; the wrap modes and AutoScaleText below
            /// follow the identical pattern with their own nullable fields.
            /// </summary>
            public HorizontalWrapMode HorizontalWrapMode
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.HorizontalWrapMode != null)
                        {
                            return change.HorizontalWrapMode.Value;
                        }
                    }

                    return _textLayerView.HorizontalWrapMode;
                }
                set
                {
                    GetLayerChangeData().HorizontalWrapMode = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public VerticalWrapMode VerticalWrapMode
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.VerticalWrapMode != null)
                        {
                            return change.VerticalWrapMode.Value;
                        }
                    }

                    return _textLayerView.VerticalWrapMode;
                }
                set
                {
                    GetLayerChangeData().VerticalWrapMode = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public bool AutoScaleText
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.AutoScaleText != null)
                        {
                            return change.AutoScaleText.Value;
                        }
                    }

                    return _textLayerView.AutoScaleText;
                }
                set
                {
                    GetLayerChangeData().AutoScaleText = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Queues an action of type None for this text layer's text action; the layer keeps its
            /// action until the batch is submitted.
            /// </summary>
            public void ClearActionData()
            {
                GetLayerChangeData().TextActionData = new ActionData
                {
                    ActionType = ActionData.ActionTypes.None
                };
                _parent.RegisterChangeToScene();
            }

            /// <summary>
            /// Bridges the base class's untyped lookup to the typed lookup below, so the shared
            /// IsVisible and LayerOrder properties use the same entry as the text properties.
            /// </summary>
            protected override bool TryGetLayerChangeData(out HitPointLayerChangeDataBase layerChangeBase)
            {
                var isSuccess = TryGetLayerChangeData(out var change);
                layerChangeBase = change;
                return isSuccess;
            }

            /// <summary>
            /// Returns the typed entry, creating it if needed, so base-class setters such as
            /// IsVisible write into the same entry as the text setters.
            /// </summary>
            protected override HitPointLayerChangeDataBase GetLayerChangeBaseData()
            {
                return GetLayerChangeData();
            }

            /// <summary>
            /// Linear scan of the parent's pending LayerChanges. An entry matches only if it is a
            /// text entry and carries this layer's LayerId, so an image entry with the same id is
            /// ignored. The first match wins.
            /// </summary>
            private bool TryGetLayerChangeData(out HitPointTextLayerChangeData change)
            {
                foreach (var layerChange in _parent._change.LayerChanges)
                {
                    if (layerChange is HitPointTextLayerChangeData textChange && textChange.LayerId == _textLayerView.LayerId)
                    {
                        change = textChange;
                        return true;
                    }
                }

                change = null;
                return false;
            }

            /// <summary>
            /// Find-or-create. It guarantees that at most one text entry per LayerId is added
            /// through this wrapper, and every setter on this layer funnels through it.
            /// </summary>
            private HitPointTextLayerChangeData GetLayerChangeData()
            {
                if (TryGetLayerChangeData(out var change))
                {
                    return change;
                }

                change = new HitPointTextLayerChangeData
                {
                    LayerId = _textLayerView.LayerId
                };
                // The new entry lives in the parent's shared list, so it is sent and cleared
                // together with the parent's next SubmitChange.
                _parent._change.LayerChanges.Add(change);
                return change;
            }

            /// <summary>
            /// Hides the base-less outer Factory name with a factory that takes the text view and
            /// its owning hit point.
            /// </summary>
            public new class Factory : PlaceholderFactory<HitPointView.TextLayerView, TeakHitPoint, TeakHitPointTextLayer> { }
        }

        /// <summary>
        /// Wrapper for one image layer. It uses the same pending-then-view scheme as the text
        /// layer, but keyed on image change entries.
        /// </summary>
        public class TeakHitPointImageLayer : TeakHitPointLayer
        {
            private HitPointView.ImageLayerView _imageLayerView;

            public TeakHitPointImageLayer(HitPointView.ImageLayerView imageLayerView, TeakHitPoint parent) : base(imageLayerView, parent)
            {
                _imageLayerView = imageLayerView;

            }

            /// <summary>
            /// Rect values are write-only here as well; nothing in this wrapper reads them back.
            /// </summary>
            public float X
            {
                set
                {
                    GetLayerChangeData().X = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Y
            {
                set
                {
                    GetLayerChangeData().Y = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Width
            {
                set
                {
                    GetLayerChangeData().Width = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Height
            {
                set
                {
                    GetLayerChangeData().Height = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float Rotation
            {
                set
                {
                    GetLayerChangeData().Rotation = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Resolves the media file id in three steps: a pending FileId, then the view's
            /// MediaSettings FileId, then Guid.Empty when neither is set.
            /// </summary>
            public Guid MediaKey
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change))
                        {
                            if (change.MediaSettings?.FileId != null)
                            {
                                return change.MediaSettings.FileId.Value;
                            }
                        }
                    }
                    // The view's MediaSettings may be absent or may carry no FileId, so both are
                    // checked before unwrapping.
                    if (_imageLayerView.MediaSettings?.FileId != null)
                    {
                        return _imageLayerView.MediaSettings.FileId.Value;
                    }

                    // Guid.Empty signals "no media" to callers instead of throwing.
                    return Guid.Empty;
                }
                set
                {
                    var change = GetLayerChangeData();
                    // Creates MediaSettings only if missing, so other pending media settings in
                    // the entry survive a FileId change.
                    change.MediaSettings ??= new MediaSettings();

                    change.MediaSettings.FileId = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public Color Color
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.ImageColor != null)
                        {
                            return change.ImageColor.Value;
                        }
                    }

                    return _imageLayerView.ImageColor;
                }
                set
                {
                    GetLayerChangeData().ImageColor = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Guid of the text layer this image is tied to. The view value is used as-is when
            /// nothing is pending.
            /// </summary>
            public Guid TextLayerTarget
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.TextLayerTarget != null)
                        {
                            return change.TextLayerTarget.Value;
                        }
                    }

                    return _imageLayerView.TextLayerTarget;
                }
                set
                {
                    GetLayerChangeData().TextLayerTarget = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// The four offsets share the same nullable-pending-then-view lookup; each can be set
            /// independently without touching the others.
            /// </summary>
            public float TopOffset
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.TopOffset != null)
                        {
                            return change.TopOffset.Value;
                        }
                    }

                    return _imageLayerView.TopOffset;
                }
                set
                {
                    GetLayerChangeData().TopOffset = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float BottomOffset
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.BottomOffset != null)
                        {
                            return change.BottomOffset.Value;
                        }
                    }

                    return _imageLayerView.BottomOffset;
                }
                set
                {
                    GetLayerChangeData().BottomOffset = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float LeftOffset
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.LeftOffset != null)
                        {
                            return change.LeftOffset.Value;
                        }
                    }

                    return _imageLayerView.LeftOffset;
                }
                set
                {
                    GetLayerChangeData().LeftOffset = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float RightOffset
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.RightOffset != null)
                        {
                            return change.RightOffset.Value;
                        }
                    }

                    return _imageLayerView.RightOffset;
                }
                set
                {
                    GetLayerChangeData().RightOffset = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Queues an action of type None for this image layer's image action; the view changes
            /// only after the parent submits.
            /// </summary>
            public void ClearActionData()
            {
                var change = GetLayerChangeData();
                change.ImageActionData = new ActionData
                {
                    ActionType = ActionData.ActionTypes.None
                };
                _parent.RegisterChangeToScene();
            }

            protected override bool TryGetLayerChangeData(out HitPointLayerChangeDataBase layerChangeBase)
            {
                var isSuccess = TryGetLayerChangeData(out var change);
                layerChangeBase = change;
                return isSuccess;
            }

            protected override HitPointLayerChangeDataBase GetLayerChangeBaseData()
            {
                return GetLayerChangeData();
            }

            /// <summary>
            /// Matches by both entry type and LayerId, so a text or line entry sharing the id is
            /// skipped.
            /// </summary>
            private bool TryGetLayerChangeData(out HitPointImageLayerChangeData change)
            {
                foreach (var layerChange in _parent._change.LayerChanges)
                {
                    if (layerChange is HitPointImageLayerChangeData imageChange && imageChange.LayerId == _imageLayerView.LayerId)
                    {
                        change = imageChange;
                        return true;
                    }
                }

                change = null;
                return false;
            }

            /// <summary>
            /// Find-or-create for this image layer's entry in the parent's batch, used by every
            /// setter above.
            /// </summary>
            private HitPointImageLayerChangeData GetLayerChangeData()
            {
                if (TryGetLayerChangeData(out var change))
                {
                    return change;
                }

                change = new HitPointImageLayerChangeData
                {
                    LayerId = _imageLayerView.LayerId
                };
                _parent._change.LayerChanges.Add(change);
                return change;
            }

            public new class Factory : PlaceholderFactory<HitPointView.ImageLayerView, TeakHitPoint, TeakHitPointImageLayer> { }
        }

        /// <summary>
        /// Wrapper for a target-line layer, the layer that draws a line from the hit point towards
        /// another scene object.
        /// </summary>
        public class TeakHitPointTargetLineLayer : TeakHitPointLayer
        {
            private HitPointView.TargetLineLayerView _targetLineLayerView;

            public TeakHitPointTargetLineLayer(HitPointView.TargetLineLayerView targetLineLayerView, TeakHitPoint parent) : base(targetLineLayerView, parent)
            {
                _targetLineLayerView = targetLineLayerView;
            }

            /// <summary>
            /// Pending value first. When the view's nullable AnchorLayer is also null,
            /// default(Guid) is returned, which equals Guid.Empty.
            /// </summary>
            public Guid AnchorLayer
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.AnchorLayer != null)
                        {
                            return change.AnchorLayer.Value;
                        }
                    }

                    // The view exposes AnchorLayer as nullable, unlike most view values, hence the
                    // coalesce to default.
                    return _targetLineLayerView.AnchorLayer ?? default;
                }
                set
                {
                    GetLayerChangeData().AnchorLayer = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float LineStartWidth
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.LineStartWidth != null)
                        {
                            return change.LineStartWidth.Value;
                        }
                    }

                    return _targetLineLayerView.LineStartWidth;
                }
                set
                {
                    GetLayerChangeData().LineStartWidth = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public float LineEndWidth
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.LineEndWidth != null)
                        {
                            return change.LineEndWidth.Value;
                        }
                    }

                    return _targetLineLayerView.LineEndWidth;
                }
                set
                {
                    GetLayerChangeData().LineEndWidth = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// When neither the change nor the view holds a value, this yields default(Vector2),
            /// that is (0, 0).
            /// </summary>
            public Vector2 LineAnchor
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.LineAnchor != null)
                        {
                            return change.LineAnchor.Value;
                        }
                    }

                    return _targetLineLayerView.LineAnchor ?? default;
                }
                set
                {
                    GetLayerChangeData().LineAnchor = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public Color LineColor
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.LineColor != null)
                        {
                            return change.LineColor.Value;
                        }
                    }

                    return _targetLineLayerView.LineColor;
                }
                set
                {
                    GetLayerChangeData().LineColor = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Id of the scene object the line targets. When unset everywhere, default(Pid) is
            /// returned rather than null.
            /// </summary>
            public Pid TargetObjectId
            {
                get
                {
                    {
                        if (TryGetLayerChangeData(out var change) && change.TargetObjectId != null)
                        {
                            return change.TargetObjectId.Value;
                        }
                    }

                    return _targetLineLayerView.TargetObjectId ?? default;
                }
                set
                {
                    GetLayerChangeData().TargetObjectId = value;
                    _parent.RegisterChangeToScene();
                }
            }

            protected override bool TryGetLayerChangeData(out HitPointLayerChangeDataBase layerChangeBase)
            {
                var isSuccess = TryGetLayerChangeData(out var change);
                layerChangeBase = change;
                return isSuccess;
            }

            protected override HitPointLayerChangeDataBase GetLayerChangeBaseData()
            {
                return GetLayerChangeData();
            }

            /// <summary>
            /// Matches only target-line entries with this LayerId, so entries of other layer types
            /// under the same id are never picked.
            /// </summary>
            private bool TryGetLayerChangeData(out HitPointTargetLineLayerChangeData change)
            {
                foreach (var layerChange in _parent._change.LayerChanges)
                {
                    if (layerChange is HitPointTargetLineLayerChangeData lineChange && lineChange.LayerId == _targetLineLayerView.LayerId)
                    {
                        change = lineChange;
                        return true;
                    }
                }

                change = null;
                return false;
            }

            /// <summary>
            /// Find-or-create for this line layer's entry in the parent's shared batch.
            /// </summary>
            private HitPointTargetLineLayerChangeData GetLayerChangeData()
            {
                if (TryGetLayerChangeData(out var change))
                {
                    return change;
                }

                change = new HitPointTargetLineLayerChangeData
                {
                    LayerId = _targetLineLayerView.LayerId
                };
                _parent._change.LayerChanges.Add(change);
                return change;
            }

            public new class Factory : PlaceholderFactory<HitPointView.TargetLineLayerView, TeakHitPoint, TeakHitPointTargetLineLayer> { }
        }

        /// <summary>
        /// Shared base for the layer wrappers. It implements the player-object and transform
        /// contracts over the layer view's Transform. Edits are routed into the parent's batch
        /// through the two abstract lookups. Movement and animation are rejected with
        /// NotSupportedException.
        /// </summary>
        public abstract class TeakHitPointLayer : ITeakPlayerObject, ITeakTransform
        {
            private HitPointView.ILayerView _layerView;
            protected TeakHitPoint _parent;
            private TeakPlayerHandle _teakPlayerHandle;

            /// <summary>
            /// Subclasses implement these two against their own entry type, so IsVisible and
            /// LayerOrder can be shared here without knowing the layer kind.
            /// </summary>
            protected abstract bool TryGetLayerChangeData(out HitPointLayerChangeDataBase change);
            protected abstract HitPointLayerChangeDataBase GetLayerChangeBaseData();

            public TeakHitPointLayer(HitPointView.ILayerView layerView, TeakHitPoint parent)
            {
                _layerView = layerView;
                _parent = parent;
                // Attaches a TeakPlayerHandle to the layer's game object and keeps it so Dispose
                // can destroy it. The null check in Dispose allows for an attach that returned
                // nothing.
                _teakPlayerHandle = TeakPlayerHandle.TryAttach(layerView.Transform.gameObject, this);
                _parent = parent;
            }

            /// <summary>
            /// Destroys only the handle component added in the constructor; the layer's game object
            /// and view are left alone.
            /// </summary>
            public void Dispose()
            {
                if (_teakPlayerHandle != null)
                {
                    UnityEngine.Object.Destroy(_teakPlayerHandle);
                }
                _teakPlayerHandle = null;
            }

            public Guid LayerId => _layerView.LayerId;

            public string Name => _layerView.LayerName;

            /// <summary>
            /// Visibility resolves from the pending entry when its IsVisible is set, otherwise from
            /// the view. Setting it creates the entry if needed.
            /// </summary>
            [TeakAttribute("SetupTarget")]
            public bool IsVisible
            {
                get
                {
                    if (TryGetLayerChangeData(out var isVisible) && isVisible.IsVisible != null)
                    {
                        return isVisible.IsVisible.Value;
                    }

                    return _layerView.IsVisible;
                }
                set
                {
                    GetLayerChangeBaseData().IsVisible = value;
                    _parent.RegisterChangeToScene();
                }
            }

            /// <summary>
            /// Pending order first, otherwise the view's order. Setting it only records the value;
            /// reordering happens once the batch is applied.
            /// </summary>
            [TeakAttribute("SetupTarget")]
            public int LayerOrder
            {
                get
                {
                    if (TryGetLayerChangeData(out var hitPointLayerChange) && hitPointLayerChange.LayerOrder != null)
                    {
                        return hitPointLayerChange.LayerOrder.Value;
                    }

                    return _layerView.LayerOrder;
                }
                set
                {
                    GetLayerChangeBaseData().LayerOrder = value;
                    _parent.RegisterChangeToScene();
                }
            }

            public Transform UnityTransform => _layerView.Transform;

            /// <summary>
            /// Layers are never reported as selected, and selecting one through this API throws.
            /// </summary>
            public bool IsSelected
            {
                get => false;
                set => throw new NotSupportedException();
            }

            /// <summary>
            /// A layer's transform parent is always the owning hit point.
            /// </summary>
            public ITeakTransform Parent => _parent;

            /// <summary>
            /// Submits the parent's pending batch first, so queued layer edits reach the view
            /// before the matrix is read. This also flushes every other pending edit on the hit
            /// point.
            /// </summary>
            public Matrix4x4 LocalToGlobal
            {
                get
                {
                    _parent.SubmitChange();
                    return _layerView.Transform.localToWorldMatrix;
                }
            }

            public Matrix4x4 GlobalToLocal
            {
                get
                {
                    _parent.SubmitChange();
                    return _layerView.Transform.worldToLocalMatrix;
                }
            }

            /// <summary>
            /// Position and rotation are read straight from the Unity transform. They can't be set,
            /// because layer placement is expressed through the rect values in the batch.
            /// </summary>
            public Vector3 Position
            {
                get => _layerView.Transform.position;
                set => throw new NotSupportedException();
            }

            public Quaternion Rotation
            {
                get => _layerView.Transform.rotation;
                set => throw new NotSupportedException();
            }

            public Vector3 LocalPosition
            {
                get => _layerView.Transform.localPosition;
                set => throw new NotSupportedException();
            }

            public Quaternion LocalRotation
            {
                get => _layerView.Transform.localRotation;
                set => throw new NotSupportedException();
            }

            /// <summary>
            /// Layers have no scene id of their own, so asking for one throws.
            /// </summary>
            public Pid SceneId => throw new NotSupportedException();
            
            public GameObject UnityView => _layerView.Transform.gameObject;

            /// <summary>
            /// Layers have no child player objects; the enumeration is always empty.
            /// </summary>
            public IEnumerable<ITeakPlayerObject> GetChildren()
            {
                yield break;
            }

            public void SetWorld([TeakAttribute("Position")] Vector3 position, [TeakAttribute("Rotation")] Quaternion rotation)
            {
                throw new NotSupportedException();
            }

            public void StartAnimation()
            {
                throw new NotSupportedException();
            }

            public void StopAnimation()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// A layer has no batch of its own, so scripts must submit through the parent hit
            /// point.
            /// </summary>
            public void SubmitChange()
            {
                throw new NotSupportedException("Currently we submit change on the parent HitPoint");
            }
        }
        #endregion
        /// <summary>
        /// The single pending batch for this hit point. It holds hit-point-level values plus one
        /// LayerChanges entry per edited layer. It is shared with every layer wrapper and reset by
        /// SubmitChange.
        /// </summary>
        private readonly HitPointChangeData _change;

        private readonly TeakScene _teakScene;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly HitPointView _hitPointView;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly TeakHitPointTextLayer.Factory _textLayerFactory;
        private readonly TeakHitPointImageLayer.Factory _imageLayerFactory;
        private readonly TeakHitPointTargetLineLayer.Factory _targetLineLayerFactory;

        /// <summary>
        /// Component linking the hit point's game object back to this wrapper. It is destroyed in
        /// Dispose and is also the source of UnityView.
        /// </summary>
        private TeakPlayerHandle _teakPlayerHandle;

        /// <summary>
        /// True from the first edit of a batch until SubmitChange applies it. It keeps
        /// RegisterChangeToScene from queuing this object with the scene more than once per batch.
        /// </summary>
        private bool _hasChange;

        /// <summary>
        /// Cache of layer wrappers by LayerId. It is filled lazily by the Find and Create methods
        /// so each layer gets one wrapper, and it is emptied in Dispose.
        /// </summary>
        private Dictionary<Guid, TeakHitPointLayer> _teakHitPointLayers = new Dictionary<Guid, TeakHitPointLayer>();


        /// <summary>
        /// Receives its collaborators through Zenject injection and immediately prepares an empty
        /// batch addressed to the view's id.
        /// </summary>
        public TeakHitPoint(
            TeakScene teakScene,
            SceneManager sceneManager,
            StateManager stateManager,
            HitPointView hitPointView,
            MenuActionHandler menuActionHandler,
            TeakHitPointTextLayer.Factory textLayerFactory,
            TeakHitPointImageLayer.Factory imageLayerFactory,
            TeakHitPointTargetLineLayer.Factory targetLineLayerFactory)
        {
            _teakScene = teakScene;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _hitPointView = hitPointView;
            _menuActionHandler = menuActionHandler;
            _textLayerFactory = textLayerFactory;
            _imageLayerFactory = imageLayerFactory;
            _targetLineLayerFactory = targetLineLayerFactory;

            _change = new HitPointChangeData();
            // Without the id, a batch handed to the StateManager would not name the hit point it
            // applies to.
            _change.Id = _hitPointView.Id;

            // Links the view's game object back to this wrapper, so code holding the game object
            // can find its player object.
            _teakPlayerHandle = TeakPlayerHandle.TryAttach(hitPointView.GameObject, this);
        }

        /// <summary>
        /// Tears down the hit point's own handle and every cached layer wrapper. The cache is then
        /// cleared so a later Find would build fresh wrappers.
        /// </summary>
        public void Dispose()
        {
            if (_teakPlayerHandle != null)
            {
                UnityEngine.Object.Destroy(_teakPlayerHandle);
                _teakPlayerHandle = null;
            }

            foreach (var teakHitPointLayer in _teakHitPointLayers.Values)
            {
                teakHitPointLayer.Dispose();
            }
            _teakHitPointLayers.Clear();
        }

        #region Layer Creation Functions
        /// <summary>
        /// Chooses the wrapper type from the concrete view type and caches the result. A null view
        /// fails the assertion first.
        /// </summary>
        private TeakHitPointLayer CreateTeakLayer(HitPointView.ILayerView layerView)
        {
            Assert.IsNotNull(layerView);
            if (layerView is HitPointView.TextLayerView textLayerView)
            {
                return CreateTeakTextLayer(textLayerView);
            }
            if (layerView is HitPointView.ImageLayerView imageLayerView)
            {
                return CreateTeakImageLayer(imageLayerView);
            }
            if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
            {
                return CreateTeakTargetLineLayer(targetLineLayerView);
            }
            // Any ILayerView other than the three supported kinds ends here, with an exception
            // naming the runtime type.
            throw new InvalidOperationException($"Layer type '{layerView.GetType()}' unhandled");
        }

        private TeakHitPointTextLayer CreateTeakTextLayer(HitPointView.TextLayerView textLayerView)
        {
            var textLayer = _textLayerFactory.Create(textLayerView, this);
            // Dictionary.Add throws if the id is already cached. Every caller checks the cache
            // first, so each layer view is wrapped at most once.
            _teakHitPointLayers.Add(textLayerView.LayerId, textLayer);
            return textLayer;
        }
        private TeakHitPointImageLayer CreateTeakImageLayer(HitPointView.ImageLayerView imageLayerView)
        {
            var imageLayer = _imageLayerFactory.Create(imageLayerView, this);
            _teakHitPointLayers.Add(imageLayerView.LayerId, imageLayer);
            return imageLayer;
        }

        private TeakHitPointTargetLineLayer CreateTeakTargetLineLayer(HitPointView.TargetLineLayerView targetLineLayerView)
        {
            var targetLineLayer = _targetLineLayerFactory.Create(targetLineLayerView, this);
            _teakHitPointLayers.Add(targetLineLayerView.LayerId, targetLineLayer);
            return targetLineLayer;
        }
        
        /// <summary>
        /// Cache first: a cached wrapper of another kind yields null without consulting the view.
        /// Otherwise the view is looked up and a wrapper is created only when it is an image layer.
        /// For example, an id that belongs to a text layer returns null on either path.
        /// </summary>
        public TeakHitPointImageLayer FindImageLayer(Guid layerId)
        {
            if (_teakHitPointLayers.TryGetValue(layerId, out var layer))
            {
                if (layer is TeakHitPointImageLayer imageLayer)
                {
                    return imageLayer;
                }

                return null;
            }

            // Reaching here means no wrapper exists yet for this id, so creating one cannot
            // collide in the cache.
            if (_hitPointView.LayerViews.TryGetValue(layerId, out var layerView))
            {
                if (layerView is HitPointView.ImageLayerView imageLayerView)
                {
                    return CreateTeakImageLayer(imageLayerView);
                }

                return null;
            }

            return null;
        }
        
        /// <summary>
        /// Name lookup returns the first image layer with that name, checking cached wrappers
        /// before views. A layer that matches in the views can't already be cached, because its
        /// cached wrapper would have matched in the first loop.
        /// </summary>
        public TeakHitPointImageLayer FindImageLayer(string layerName)
        {
            foreach (var teakHitPointLayer in _teakHitPointLayers.Values)
            {
                if (teakHitPointLayer is TeakHitPointImageLayer imageLayer && imageLayer.Name == layerName)
                {
                    return imageLayer;
                }
            }

            foreach (var hitpointLayerView in _hitPointView.LayerViews.Values)
            {
                if (hitpointLayerView is HitPointView.ImageLayerView imageLayerView && imageLayerView.LayerName == layerName)
                {
                    return CreateTeakImageLayer(imageLayerView);
                }
            }

            return null;
        }
        
        /// <summary>
        /// Same cache-then-view rule as FindImageLayer(Guid), restricted to text layers.
        /// </summary>
        public TeakHitPointTextLayer FindTextLayer(Guid layerId)
        {
            if (_teakHitPointLayers.TryGetValue(layerId, out var layer))
            {
                if (layer is TeakHitPointTextLayer textLayer)
                {
                    return textLayer;
                }

                return null;
            }

            if (_hitPointView.LayerViews.TryGetValue(layerId, out var layerView))
            {
                if (layerView is HitPointView.TextLayerView textLayerView)
                {
                    return CreateTeakTextLayer(textLayerView);
                }

                return null;
            }

            return null;
        }
        
        /// <summary>
        /// First text layer whose name matches, cached wrappers first, then views in the order
        /// LayerViews enumerates them.
        /// </summary>
        public TeakHitPointTextLayer FindTextLayer(string layerName)
        {
            foreach (var teakHitPointLayer in _teakHitPointLayers.Values)
            {
                if (teakHitPointLayer is TeakHitPointTextLayer textLayer && textLayer.Name == layerName)
                {
                    return textLayer;
                }
            }

            foreach (var layerView in _hitPointView.LayerViews.Values)
            {
                if (layerView is HitPointView.TextLayerView textLayerView && textLayerView.LayerName == layerName)
                {
                    return CreateTeakTextLayer(textLayerView);
                }
            }

            return null;
        }
        
        /// <summary>
        /// Same cache-then-view rule by id, restricted to target-line layers.
        /// </summary>
        public TeakHitPointTargetLineLayer FindTargetLineLayer(Guid layerId)
        {
            if (_teakHitPointLayers.TryGetValue(layerId, out var layer))
            {
                if (layer is TeakHitPointTargetLineLayer targetLineLayer)
                {
                    return targetLineLayer;
                }

                return null;
            }

            if (_hitPointView.LayerViews.TryGetValue(layerId, out var layerView))
            {
                if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
                {
                    return CreateTeakTargetLineLayer(targetLineLayerView);
                }

                return null;
            }

            return null;
        }
        
        /// <summary>
        /// First target-line layer with the given name, cached wrappers before views.
        /// </summary>
        public TeakHitPointTargetLineLayer FindTargetLineLayer(string layerName)
        {
            foreach (var teakHitPointLayer in _teakHitPointLayers.Values)
            {
                if (teakHitPointLayer is TeakHitPointTargetLineLayer targetLineLayer && targetLineLayer.Name == layerName)
                {
                    return targetLineLayer;
                }
            }

            foreach (var layerView in _hitPointView.LayerViews.Values)
            {
                if (layerView is HitPointView.TargetLineLayerView targetLineLayerView && targetLineLayerView.LayerName == layerName)
                {
                    return CreateTeakTargetLineLayer(targetLineLayerView);
                }
            }

            return null;
        }

        /// <summary>
        /// Untyped lookup by id. It returns the cached wrapper of any kind, or builds one of the
        /// kind the view requires, or null for an unknown id.
        /// </summary>
        public TeakHitPointLayer FindLayer(Guid layerId)
        {
            if (_teakHitPointLayers.TryGetValue(layerId, out var layer))
            {
                return layer;
            }
            if (_hitPointView.LayerViews.TryGetValue(layerId, out var layerView))
            {
                // CreateTeakLayer throws for view types it does not handle, so an unexpected layer
                // kind surfaces here rather than returning null.
                return CreateTeakLayer(layerView);
            }

            return null;
        }
        
        /// <summary>
        /// Untyped lookup by name. The first cached wrapper with that name wins, then the first
        /// view. Duplicate names resolve to whichever is met first.
        /// </summary>
        public TeakHitPointLayer FindLayer(string layerName)
        {
            foreach (var teakHitPointLayer in _teakHitPointLayers.Values)
            {
                if (teakHitPointLayer.Name == layerName)
                {
                    return teakHitPointLayer;
                }
            }

            foreach (var layerView in _hitPointView.LayerViews.Values)
            {
                if (layerView.LayerName == layerName)
                {
                    return CreateTeakLayer(layerView);
                }
            }

            return null;
        }

        /// <summary>
        /// Queues a new text layer in the batch, then waits until the view reports a layer with
        /// that id before wrapping it. The task completes only after the batch has been applied and
        /// the view rebuilt.
        /// </summary>
        public async Task<TeakHitPointTextLayer> CreateNewTextLayer(Guid layerId, [TeakAutoParameter] CancellationToken cancel = default)
        {
            // An existing id is logged and the method returns null instead of throwing, so callers
            // must check the result.
            if (_hitPointView.LayerViews.ContainsKey(layerId))
            {
                Log.Error($"Cannot create a new text layer, layer with layerId '{layerId}' already exists");
                return null;
            }
            
            // The new layer is ordered after all current ones. For example, with three existing
            // layers it gets LayerOrder 3. Its rect comes from the shared defaults.
            var textLayerChangeData = new HitPointTextLayerChangeData()
            {
                LayerId = layerId,
                LayerOrder = _hitPointView.LayerViews.Count,
                LayerName = "Teak Text Layer",
                X = HitPointDefaults.RectLayerBase.X,
                Y = HitPointDefaults.RectLayerBase.Y,
                Width = HitPointDefaults.RectLayerBase.Width,
                Height = HitPointDefaults.RectLayerBase.Height
            };
            _change.LayerChanges.Add(textLayerChangeData);
            RegisterChangeToScene();

            // Polls until the layer appears or cancellation is requested. Without the cancel
            // check, a batch that is never applied would keep this waiting forever.
            await Awaiters.Until(() => _hitPointView.LayerViews.ContainsKey(layerId) || cancel.IsCancellationRequested);
            // When the wait ended because of cancellation, this throws OperationCanceledException
            // instead of reading a layer that may not exist.
            cancel.ThrowIfCancellationRequested();

            // The indexer is safe here because the wait only ends normally once the key exists. If
            // the view under that id is not a text layer, the as-cast passes null on.
            var layerView = _hitPointView.LayerViews[layerId];
            return CreateTeakTextLayer(layerView as HitPointView.TextLayerView);
        }

        /// <summary>
        /// Image counterpart of CreateNewTextLayer, with the same duplicate check, end-of-list
        /// ordering, default rect, wait and cancellation behaviour.
        /// </summary>
        public async Task<TeakHitPointImageLayer> CreateNewImageLayer(Guid layerId, [TeakAutoParameter] CancellationToken cancel = default)
        {
            if (_hitPointView.LayerViews.ContainsKey(layerId))
            {
                Log.Error($"Cannot create a new image layer, layer with layerId '{layerId}' already exists");
                return null;
            }

            var imageLayerChangeData = new HitPointImageLayerChangeData()
            {
                LayerId = layerId,
                LayerOrder = _hitPointView.LayerViews.Count,
                LayerName = "Teak Image Layer",
                X = HitPointDefaults.RectLayerBase.X,
                Y = HitPointDefaults.RectLayerBase.Y,
                Width = HitPointDefaults.RectLayerBase.Width,
                Height = HitPointDefaults.RectLayerBase.Height
            };
            _change.LayerChanges.Add(imageLayerChangeData);
            RegisterChangeToScene();

            await Awaiters.Until(() => _hitPointView.LayerViews.ContainsKey(layerId) || cancel.IsCancellationRequested);
            cancel.ThrowIfCancellationRequested();

            var layerView = _hitPointView.LayerViews[layerId];
            return CreateTeakImageLayer(layerView as HitPointView.ImageLayerView);
        }
        #endregion

        /// <summary>
        /// Hidden from scripts; gives engine code the hit point's own transform.
        /// </summary>
        [TeakIgnore]
        public Transform UnityTransform => _hitPointView.GameObject.transform;

        /// <summary>
        /// Legacy single-background media id. It is read from the first pending image entry that
        /// has a FileId, in list order and not necessarily the first layer, then from the first
        /// image view with one. Otherwise it is Guid.Empty. Writes go to the first image layer in
        /// view order.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular background, should only be used for legacy hitpoints where there is only a single image layer")]
        public Guid MediaKey
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointImageLayerChangeData imageLayerChangeData)
                    {
                        if (imageLayerChangeData.MediaSettings?.FileId != null)
                        {
                            return imageLayerChangeData.MediaSettings.FileId.Value;
                        }
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.ImageLayerView imageLayerView)
                    {
                        if (imageLayerView.MediaSettings?.FileId != null)
                        {
                            return imageLayerView.MediaSettings.FileId.Value;
                        }
                    }
                }

                // Unlike the other legacy getters, a hit point without image media returns
                // Guid.Empty instead of throwing.
                return Guid.Empty;
            }
            set
            {
                // GetFirstImageLayerChangeData throws when the hit point has no image layer, so
                // this setter fails on such hit points.
                var imageChange = GetFirstImageLayerChangeData();
                imageChange.MediaSettings ??= new MediaSettings();

                imageChange.MediaSettings.FileId = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy colour of the single background. The first pending image colour wins, otherwise
        /// the first image view's colour.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular background, and now distinguish between color and opacity. Should only be used for legacy hitpoints")]
        public Color BackgroundColor
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointImageLayerChangeData imageLayerChangeData && imageLayerChangeData.ImageColor != null)
                    {
                        return imageLayerChangeData.ImageColor.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.ImageLayerView imageLayerView)
                    {
                        return imageLayerView.ImageColor;
                    }
                }

                // A hit point without any image layer has no background, so reading this fails
                // rather than inventing a colour.
                throw new InvalidOperationException("Cannot get background color for hitpoint with no image layers");
            }
            set
            {
                GetFirstImageLayerChangeData().ImageColor = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy background visibility, mapped onto image-layer IsVisible. A pending value from
        /// any image entry takes priority over the first image view.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular background, should only be used for legacy hitpoints where there is only a single image layer")]
        public bool DisplayBackground
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointImageLayerChangeData imageLayerChangeData && imageLayerChangeData.IsVisible != null)
                    {
                        return imageLayerChangeData.IsVisible.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.ImageLayerView imageLayerView)
                    {
                        return imageLayerView.IsVisible;
                    }
                }

                throw new InvalidOperationException("Cannot get background visibility for hitpoint with no image layers");
            }
            set
            {
                GetFirstImageLayerChangeData().IsVisible = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy line visibility, mapped onto target-line layer IsVisible, with the same
        /// pending-then-first-view order and a throw when no line layer exists.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular line, should only be used for legacy hitpoints where there is only a single target line layer")]
        public bool DisplayLine
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTargetLineLayerChangeData targetLineLayerChangeData && targetLineLayerChangeData.IsVisible != null)
                    {
                        return targetLineLayerChangeData.IsVisible.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
                    {
                        return targetLineLayerView.IsVisible;
                    }
                }

                throw new InvalidOperationException("Cannot get line visibility for hitpoint with no target line layers");
            }
            set
            {
                GetFirstTargetLineLayerChangeData().IsVisible = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy text visibility, mapped onto text layer IsVisible. It throws when the hit point
        /// has no text layer.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular text, should only be used for legacy hitpoints where there is only a single text layer")]
        public bool DisplayText
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData && textLayerChangeData.IsVisible != null)
                    {
                        return textLayerChangeData.IsVisible.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TextLayerView textLayerView)
                    {
                        return textLayerView.IsVisible;
                    }
                }

                throw new InvalidOperationException("Cannot get text visibility for hitpoint with no text layers");
            }
            set
            {
                GetFirstTextLayerChangeData().IsVisible = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Enabled is tracked separately for XR and non-XR. The mode current at the time of the
        /// call decides which pending field is read or written.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        public bool Enabled
        {
            get
            {
                if (_sceneManager.IsInXr)
                {
                    // Both branches fall back to the same view value, so before any edit the XR
                    // and non-XR readings agree.
                    return _change.EnabledInXr ?? _hitPointView.Enabled;
                }

                return _change.Enabled ?? _hitPointView.Enabled;
            }
            set
            {
                if (_sceneManager.IsInXr)
                {
                    _change.EnabledInXr = value;
                }
                else
                {
                    _change.Enabled = value;
                }
                RegisterChangeToScene();
            }
        }
        /// <summary>
        /// Hit points are never reported as selected, and assignments are silently ignored.
        /// </summary>
        [TeakIgnore]
        public bool IsSelected { get => false; set { } }

        /// <summary>
        /// Pending value if set in this batch, otherwise the view's current FaceCamera.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        public bool FaceCamera
        {
            get => _change.FaceCamera ?? _hitPointView.FaceCamera;
            set
            {
                _change.FaceCamera = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy wrap mode: the first pending text entry with a value wins, then the first text
        /// view. It throws when there is no text layer.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular text, should only be used for legacy hitpoints where there is only a single text layer")]
        public HorizontalWrapMode HorizontalWrapMode
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData && textLayerChangeData.HorizontalWrapMode != null)
                    {
                        return textLayerChangeData.HorizontalWrapMode.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TextLayerView textLayerView)
                    {
                        return textLayerView.HorizontalWrapMode;
                    }
                }

                throw new InvalidOperationException("Cannot get text horizontal wrap mode for hitpoint with no text layers");
            }
            set
            {
                GetFirstTextLayerChangeData().HorizontalWrapMode = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Vertical counterpart of the legacy HorizontalWrapMode, with identical lookup order and
        /// failure case.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular text, should only be used for legacy hitpoints where there is only a single text layer")]
        public VerticalWrapMode VerticalWrapMode
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData && textLayerChangeData.VerticalWrapMode != null)
                    {
                        return textLayerChangeData.VerticalWrapMode.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TextLayerView textLayerView)
                    {
                        return textLayerView.VerticalWrapMode;
                    }
                }

                throw new InvalidOperationException("Cannot get text vertical wrap mode for hitpoint with no text layers");
            }
            set
            {
                GetFirstTextLayerChangeData().VerticalWrapMode = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy line colour: the first pending line entry with a colour wins, then the first
        /// target-line view. It throws when no line layer exists.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular line, should only be used for legacy hitpoints where there is only a single target line layer")]
        public Color LineColor
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTargetLineLayerChangeData targetLineLayerChangeData && targetLineLayerChangeData.LineColor != null)
                    {
                        return targetLineLayerChangeData.LineColor.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
                    {
                        return targetLineLayerView.LineColor;
                    }
                }

                throw new InvalidOperationException("Cannot get line color for hitpoint with no target line layers");
            }
            set
            {
                GetFirstTargetLineLayerChangeData().LineColor = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy start width of the single line, resolved the same way as LineColor.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular line, should only be used for legacy hitpoints where there is only a single target line layer")]
        public float LineStartWidth
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTargetLineLayerChangeData targetLineLayerChangeData && targetLineLayerChangeData.LineStartWidth != null)
                    {
                        return targetLineLayerChangeData.LineStartWidth.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
                    {
                        return targetLineLayerView.LineStartWidth;
                    }
                }

                throw new InvalidOperationException("Cannot get line start width for hitpoint with no target line layers");
            }
            set
            {
                GetFirstTargetLineLayerChangeData().LineStartWidth = value;
                RegisterChangeToScene();
            }
        }
        /// <summary>
        /// Legacy end width of the single line, resolved the same way as LineColor.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular line, should only be used for legacy hitpoints where there is only a single target line layer")]
        public float LineEndWidth
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTargetLineLayerChangeData targetLineLayerChangeData && targetLineLayerChangeData.LineEndWidth != null)
                    {
                        return targetLineLayerChangeData.LineEndWidth.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TargetLineLayerView targetLineLayerView)
                    {
                        return targetLineLayerView.LineEndWidth;
                    }
                }

                throw new InvalidOperationException("Cannot get line end width for hitpoint with no target line layers");
            }
            set
            {
                GetFirstTargetLineLayerChangeData().LineEndWidth = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Kept only so existing scripts still compile and run; reads are always false and writes
        /// are discarded.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("Property has no action associated with making it relative to a target, values ignored. Keeping property for API compatability.")]
        public bool RelativeToTarget { get => false; set { } }

        /// <summary>
        /// Pending value if set in this batch, otherwise the view's RenderOnTop.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        public bool RenderOnTop
        {
            get => _change.RenderOnTop ?? _hitPointView.RenderOnTop;
            set
            {
                _change.RenderOnTop = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy single text: the first pending text entry whose Text is non-null wins, then the
        /// first text view's text. It throws when there are no text layers.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular text, should only be used for legacy hitpoints where there is only a single text layer")]
        public string Text
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData && textLayerChangeData.Text != null)
                    {
                        return textLayerChangeData.Text;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TextLayerView textLayerView)
                    {
                        return textLayerView.Text;
                    }
                }

                throw new InvalidOperationException("Cannot get text for hitpoint with no text layers");
            }
            set
            {
                GetFirstTextLayerChangeData().Text = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// Legacy text anchor, using the same lookup as Text. When no text layer exists it throws
        /// with the message shared with the wrap-mode getter.
        /// </summary>
        [TeakAttribute("SetupTarget")]
        [Obsolete("HitPoints no longer have a singular text, should only be used for legacy hitpoints where there is only a single text layer")]
        public TextAnchor TextAnchor
        {
            get
            {
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData && textLayerChangeData.TextAnchor != null)
                    {
                        return textLayerChangeData.TextAnchor.Value;
                    }
                }

                foreach (var layerView in _hitPointView.LayerViews.Values)
                {
                    if (layerView is HitPointView.TextLayerView textLayerView)
                    {
                        return textLayerView.TextAnchor;
                    }
                }

                throw new InvalidOperationException("Cannot get text vertical wrap mode for hitpoint with no text layers");
            }
            set
            {
                GetFirstTextLayerChangeData().TextAnchor = value;
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// The hit point's transform parent in the Teak hierarchy is the scene itself.
        /// </summary>
        public ITeakTransform Parent => _teakScene;

        /// <summary>
        /// World position as the view reports it. The setter keeps the current rotation and moves
        /// the hit point through SetWorld.
        /// </summary>
        [TeakAttribute("Position"), TeakAttribute("SetupTarget")]
        public Vector3 Position
        {
            get
            {
                // Asks the scene to submit the changes registered with it before the view is read,
                // so the reading reflects queued edits.
                _teakScene.SubmitChange();
                return _hitPointView.Position;
            }
            set
            {
                // Reading Rotation here also submits the scene's pending changes. SetWorld then
                // applies the new position together with everything in this hit point's batch.
                SetWorld(value, Rotation);
            }
        }

        [TeakAttribute("Rotation"), TeakAttribute("SetupTarget")]
        public Quaternion Rotation
        {
            get
            {
                _teakScene.SubmitChange();
                return _hitPointView.Rotation;
            }
            set
            {
                SetWorld(Position, value);
            }
        }

        /// <summary>
        /// Returns the same world-space value as Position and writes through SetWorld, so local and
        /// world values coincide for hit points through this API.
        /// </summary>
        public Vector3 LocalPosition
        {
            get
            {
                _teakScene.SubmitChange();
                return _hitPointView.Position;
            }
            set
            {
                SetWorld(value, Rotation);
            }
        }

        /// <summary>
        /// Like LocalPosition, this mirrors the world rotation and sets it through SetWorld.
        /// </summary>
        public Quaternion LocalRotation
        {
            get
            {
                _teakScene.SubmitChange();
                return _hitPointView.Rotation;
            }
            set
            {
                SetWorld(Position, value);
            }
        }

        /// <summary>
        /// Matrix taken from the hit point's Unity transform after the scene's pending changes have
        /// been submitted.
        /// </summary>
        public Matrix4x4 GlobalToLocal
        {
            get
            {
                _teakScene.SubmitChange();
                return _hitPointView.GameObject.transform.worldToLocalMatrix;
            }
        }

        public Matrix4x4 LocalToGlobal
        {
            get
            {
                _teakScene.SubmitChange();
                return _hitPointView.GameObject.transform.localToWorldMatrix;
            }
        }

        /// <summary>
        /// Legacy target of the single line, resolved to a scene model. The getter finds an id and
        /// looks it up in the scene; the setter stores the target's scene id on the first
        /// target-line layer.
        /// </summary>
        [TeakAttribute("SetupTarget"), TeakAttribute("EditorId", "PlayerObjectReferenceEditor")]
        [Obsolete("HitPoints no longer have a singular line, should only be used for legacy hitpoints where there is only a single target line layer")]
        public TeakModel TargetObject
        {
            get
            {
                var targetId = new Pid();
                var hasPendingTarget = false;
                // A pending TargetObjectId on any line entry takes priority and stops the search
                // at the first one found.
                foreach (var layerChangeData in _change.LayerChanges)
                {
                    if (layerChangeData is HitPointTargetLineLayerChangeData targetLineLayerChangeData && targetLineLayerChangeData.TargetObjectId != null)
                    {
                        targetId = targetLineLayerChangeData.TargetObjectId.Value;
                        hasPendingTarget = true;
                        break;
                    }
                }

                // Without a pending id, only the first target-line view in enumeration order is
                // consulted. The loop breaks there even when that view has no target, leaving the
                // default id.
                foreach (var hitPointLayerChange in _hitPointView.LayerViews.Values)
                {
                    if (!hasPendingTarget && hitPointLayerChange is HitPointView.TargetLineLayerView targetLineLayerView)
                    {
                        if (targetLineLayerView.TargetObjectId != null)
                        {
                            targetId = targetLineLayerView.TargetObjectId.Value;
                        }
                        break;
                    }
                }

                // A default Pid means "no target", so null is returned without querying the scene.
                if (targetId == new Pid())
                {
                    return null;
                }

                // The scene's pending changes are submitted first, so a model added or renamed in
                // the same batch can be found.
                _teakScene.SubmitChange();
                return _teakScene.Find<TeakModel>(targetId);
            }
            set
            {
                // Assigning null stores Pid.Empty, which clears the target.
                // GetFirstTargetLineLayerChangeData throws if the hit point has no line layer.
                GetFirstTargetLineLayerChangeData().TargetObjectId = (value?.SceneId ?? Pid.Empty);
                RegisterChangeToScene();
            }
        }

        /// <summary>
        /// The hit point's scene id is the view's id, the same id written into every batch.
        /// </summary>
        public Pid SceneId => _hitPointView.Id;

        public string Name => _hitPointView.Name;

        /// <summary>
        /// Resolved through the handle attached in the constructor.
        /// </summary>
        public GameObject UnityView => _teakPlayerHandle.gameObject;

        /// <summary>
        /// Yields one wrapper per layer in the order the view lists its ids. FindLayer creates and
        /// caches wrappers that did not exist yet.
        /// </summary>
        public IEnumerable<ITeakPlayerObject> GetChildren()
        {
            foreach (var layerId in _hitPointView.LayerViews.Keys)
            {
                yield return FindLayer(layerId);
            }
        }

        /// <summary>
        /// Bypasses the scene queue: the pose is written into the batch and the whole batch is
        /// applied at once, including any layer or property edits queued earlier.
        /// </summary>
        public void SetWorld(Vector3 position, Quaternion rotation)
        {
            _change.Position = position;
            _change.Rotation = rotation;
            _hasChange = true;
            // Because SubmitChange resets _hasChange, a later edit registers the hit point with
            // the scene again as a new batch.
            SubmitChange();
        }

        /// <summary>
        /// Legacy action clearing. It makes sure every image and text layer has an entry in the
        /// batch, then sets every image and text entry's action to None. Target-line layers are
        /// left alone.
        /// </summary>
        [Obsolete("HitPoints no longer have a singular action, this clears actions from every layer on the hitpoint")]
        public void ClearActionData()
        {
            foreach (var layerView in _hitPointView.LayerViews.Values)
            {
                // A layer with any pending entry is skipped here. The second loop below only
                // updates image and text entries, whatever kind the skipped entry is.
                if (_change.LayerChanges.Any(change => change.LayerId == layerView.LayerId))
                {
                    continue;
                }

                if (layerView is HitPointView.ImageLayerView imageLayerView)
                {
                    _change.LayerChanges.Add(new HitPointImageLayerChangeData { LayerId = imageLayerView.LayerId });
                }
                else if (layerView is HitPointView.TextLayerView textLayerView)
                {
                    _change.LayerChanges.Add(new HitPointTextLayerChangeData { LayerId = textLayerView.LayerId });
                }
            }

            // Covers both the entries just added and those already pending, so every image and
            // text layer ends up with a None action queued.
            foreach (var layerChangeData in _change.LayerChanges)
            {
                if (layerChangeData is HitPointImageLayerChangeData imageLayerChangeData)
                {
                    imageLayerChangeData.ImageActionData = new ActionData
                    {
                        ActionType = ActionData.ActionTypes.None
                    };
                }
                else if (layerChangeData is HitPointTextLayerChangeData textLayerChangeData)
                {
                    textLayerChangeData.TextActionData = new ActionData
                    {
                        ActionType = ActionData.ActionTypes.None
                    };
                }
            }

            RegisterChangeToScene();
        }

        public override string ToString()
        {
            return $"TeakHitPoint '{Name}' {SceneId}";
        }

        /// <summary>
        /// Starts audio for the given asset on the supplied fork, with this hit point passed as the
        /// source object. The loop flag defaults to false for scripts.
        /// </summary>
        [TeakCoroutine]
        public ITeakAwaitable PlayAudio([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool loop, Guid assetKey)
        {
            return TeakStaticHelper.Instance.CreateScriptedAudioHandler(fork, assetKey, this, null, null, loop);
        }

        /// <summary>
        /// Legacy click wait: the first visible image layer is the click target, or failing that
        /// the first visible text layer. The chosen layer is forced interactable and handed to a
        /// click handler as its hit object.
        /// </summary>
        [Obsolete("The HitPoint itself no longer is an interactable object, interaction is delegated to it's layers. Currently waits for click for the first visible image layer, or first visible text layer")]
        [TeakCoroutine]
        [TeakType("bool")]
        public ITeakAwaitable WaitForClick([TeakAutoParameter] TeakFork fork, [TeakAttribute("Default", false)] bool captureMissedClicks)
        {
            // Pooled list that is released when the method returns. The handler receives a copy
            // made by ToArray, so the release does not affect it.
            using var hitObjects = new DisposableListPoolObject<ITeakTransform>();

            // Only visibility decides the choice; a layer's own interactable setting is overridden
            // below.
            var firstInteractableImageLayer = _hitPointView.LayerViews.Values
                .OfType<HitPointView.ImageLayerView>()
                .FirstOrDefault(imageLayer => imageLayer.IsVisible);
            if (firstInteractableImageLayer != null)
            {
                // Written straight onto the view, outside the change batch, so it takes effect
                // without a SubmitChange.
                firstInteractableImageLayer.InteractableOverride = true;
                // The cached wrapper is reused when present, because creating a second one for the
                // same id would throw in Dictionary.Add.
                if (!_teakHitPointLayers.TryGetValue(firstInteractableImageLayer.LayerId, out var imageLayer))
                {
                    imageLayer = CreateTeakImageLayer(firstInteractableImageLayer);
                }
                hitObjects.List.Add(imageLayer);
            }
            else
            {
                // Text layers are only considered when no visible image layer exists, so an image
                // layer always takes precedence.
                var firstInteractableTextLayer = _hitPointView.LayerViews.Values
                .OfType<HitPointView.TextLayerView>()
                .FirstOrDefault(imageLayer => imageLayer.IsVisible);
                if (firstInteractableTextLayer != null)
                {
                    firstInteractableTextLayer.InteractableOverride = true;
                    if (!_teakHitPointLayers.TryGetValue(firstInteractableTextLayer.LayerId, out var textLayer))
                    {
                        textLayer = CreateTeakTextLayer(firstInteractableTextLayer);
                    }
                    hitObjects.List.Add(textLayer);
                }
            }

            // If neither a visible image layer nor a visible text layer exists, the handler
            // receives an empty array of hit objects.
            return TeakStaticHelper.Instance.CreatePointerInteractionHandler(fork, hitObjects.List.ToArray(), TeakInteractionHandlerBase.ObjectInteractions.Click, captureMissedClicks);
        }
        
        /// <summary>
        /// Applies the pending batch if anything was recorded and starts an empty one. Without
        /// pending edits it does nothing, so repeated calls are cheap.
        /// </summary>
        [TeakIgnore]
        public void SubmitChange()
        {
            if (_hasChange)
            {
                _stateManager.ApplyChange(_change);
                _change.Clear();
                // Id is reassigned after Clear so the next batch is addressed to this hit point's
                // view, whatever Clear left in it.
                _change.Id = _hitPointView.Id;
                _hasChange = false;
            }
        }

        /// <summary>
        /// Animation is not implemented for hit points; both calls return without doing anything.
        /// </summary>
        public void StartAnimation()
        {
            // not supported yet
        }

        public void StopAnimation()
        {
            // not supported yet
        }

        /// <summary>
        /// Legacy trigger: finds an image or text layer that is interactable and has a non-None
        /// action, then fires that layer's action at the hit point's current pose.
        /// </summary>
        [Obsolete("HitPoints no longer have a singular action, should only be used for legacy hitpoints where there is only a single action, this triggers first action")]
        public void TriggerUserAction()
        {
            var layerId = Guid.Empty;

            foreach (var layerView in _hitPointView.LayerViews.Values)
            {
                if (layerView is HitPointView.ImageLayerView imageLayerView)
                {
                    if (imageLayerView.ImageInteractable && imageLayerView.ActionType != ActionData.ActionTypes.None)
                    {
                        layerId = imageLayerView.LayerId;
                    }
                }
                else if (layerView is HitPointView.TextLayerView textLayerView)
                {
                    if (textLayerView.TextInteractable && textLayerView.ActionType != ActionData.ActionTypes.None)
                    {
                        layerId = textLayerView.LayerId;
                    }
                }
            }

            // Guid.Empty marks that no layer qualified, and the method then quietly does nothing.
            if (layerId == Guid.Empty)
            {
                return;
            }

            // The third id is passed as Guid.Empty, and the action is placed at the view's present
            // position and rotation.
            _menuActionHandler.TriggerActionFromHitpointLayer(_hitPointView.Id, layerId, Guid.Empty, _hitPointView.Position, _hitPointView.Rotation);
        }

        /// <summary>
        /// Queues this hit point with the scene on the first edit of a batch only. For example,
        /// setting Text and then FaceCamera registers once. After SubmitChange clears the flag, the
        /// next edit registers again.
        /// </summary>
        protected void RegisterChangeToScene()
        {
            if (!_hasChange)
            {
                _teakScene.RegisterChange(this);
                _hasChange = true;
            }
        }

        /// <summary>
        /// Returns the pending entry for the first image layer in view enumeration order, creating
        /// it if needed. Enumerable.First throws when the hit point has no image layer.
        /// </summary>
        [Obsolete("Only should be used by legacy methods")]
        private HitPointImageLayerChangeData GetFirstImageLayerChangeData()
        {
            var firstImageLayer = _hitPointView.LayerViews.Values.First(layerView => layerView is HitPointView.ImageLayerView) as HitPointView.ImageLayerView;
            // Matching is by LayerId alone, and the as-cast turns an entry of another type into
            // null, in which case a new image entry is added.
            var change = _change.LayerChanges.FirstOrDefault(change => change.LayerId == firstImageLayer.LayerId) as HitPointImageLayerChangeData;
            if (change == null)
            {
                change = new HitPointImageLayerChangeData { LayerId = firstImageLayer.LayerId };
                _change.LayerChanges.Add(change);
            }

            return change;
        }

        /// <summary>
        /// Text counterpart of GetFirstImageLayerChangeData, with the same find-or-create rule and
        /// the same throw when no text layer exists.
        /// </summary>
        [Obsolete("Only should be used by legacy methods")]
        private HitPointTextLayerChangeData GetFirstTextLayerChangeData()
        {
            var firstTextLayer = _hitPointView.LayerViews.Values.First(layerView => layerView is HitPointView.TextLayerView) as HitPointView.TextLayerView;
            var change = _change.LayerChanges.FirstOrDefault(change => change.LayerId == firstTextLayer.LayerId) as HitPointTextLayerChangeData;
            if (change == null)
            {
                change = new HitPointTextLayerChangeData { LayerId = firstTextLayer.LayerId };
                _change.LayerChanges.Add(change);
            }

            return change;
        }

        /// <summary>
        /// Target-line counterpart, used by the legacy line setters; it throws when the hit point
        /// has no target-line layer.
        /// </summary>
        [Obsolete("Only should be used by legacy methods")]
        private HitPointTargetLineLayerChangeData GetFirstTargetLineLayerChangeData()
        {
            var firstTargetLineLayer = _hitPointView.LayerViews.Values.First(layerView => layerView is HitPointView.TargetLineLayerView) as HitPointView.TargetLineLayerView;
            var change = _change.LayerChanges.FirstOrDefault(change => change.LayerId == firstTargetLineLayer.LayerId) as HitPointTargetLineLayerChangeData;
            if (change == null)
            {
                change = new HitPointTargetLineLayerChangeData { LayerId = firstTargetLineLayer.LayerId };
                _change.LayerChanges.Add(change);
            }

            return change;
        }
    }
}
