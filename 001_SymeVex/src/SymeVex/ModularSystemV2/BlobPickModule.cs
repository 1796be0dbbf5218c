/*
 * Picks one blob from the incoming blob data (the largest by area, the one at a list position, or
 * the one with a given id) and publishes its centre, area, age, width and height as floats, plus a
 * detected flag. Mode and index live in reactive properties loaded from and saved to serialized
 * data; the same index property serves as a list position in ByIndex mode and as an id in ById
 * mode. Update repeats the pick only when a setting changed or the data's Version moved, and each
 * output is sent only when its value differs from the last one sent. When nothing matches, or on
 * disconnect, the outputs fall back to centre 0.5, area and age 0, width and height 1, and
 * detected false.
 */
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;
using UniRx;

namespace SymeVex.ModularSystemV2
{
    [NodeCategory("Blob", "Blob Pick", "One blob's center / size / age → floats", 8, "BlobPick", false, null)]
    public class BlobPickModule : Module
    {
        [System.Serializable]
        public class BlobPickModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Stored as an int; Apply turns undefined values into Largest.
            /// </summary>
            public int mode;
            /// <summary>
            /// A list position in ByIndex mode and a blob id in ById mode; Apply clamps negatives
            /// to 0.
            /// </summary>
            public int index;
        }

        public enum PickMode
        {
            Largest,
            ByIndex,
            ById,
        }

        #region UI Components
        [InputPort("Blobs", "Blobs", 0)] public BlobInput blobsInput = new();
        [InputPort("Index", "Index", 1)] public IntInput indexInput = new(true);

        [OutputPort("CenterX", "CenterX", 0)] public FloatOutput centerXOutput = new();
        [OutputPort("CenterY", "CenterY", 1)] public FloatOutput centerYOutput = new();
        /// <summary>
        /// Carries the blob's area, not its width or height.
        /// </summary>
        [OutputPort("Size", "Size", 2)] public FloatOutput sizeOutput = new();
        [OutputPort("Age", "Age", 3)] public FloatOutput ageOutput = new();
        [OutputPort("Detected", "Detected", 4)] public BoolOutput detectedOutput = new();
        [OutputPort("Width", "Width", 5)] public FloatOutput widthOutput = new();
        [OutputPort("Height", "Height", 6)] public FloatOutput heightOutput = new();
        #endregion

        #region Module Parameter
        public readonly ReactiveProperty<PickMode> currentMode = new(PickMode.Largest);
        public readonly ReactiveProperty<int> currentIndex = new(0);
        #endregion

        #region Module Member
        [SerializeField] private BlobPickModuleData pickData;
        /// <summary>
        /// NaN never compares as approximately equal to anything, so the first PublishFloats call
        /// sends every output.
        /// </summary>
        private float publishedCenterX = float.NaN;
        private float publishedCenterY = float.NaN;
        private float publishedSize = float.NaN;
        private float publishedAge = float.NaN;
        private float publishedWidth = float.NaN;
        private float publishedHeight = float.NaN;
        private bool publishedDetected;
        /// <summary>
        /// A bool has no NaN-like unset value, so this flag forces the first detected value to be
        /// sent.
        /// </summary>
        private bool hasPublishedDetected;
        private int builtVersion = -1;
        /// <summary>
        /// Set by mode or index changes so the next Update picks again even when Version is
        /// unchanged.
        /// </summary>
        private bool rebuildRequested = true;
        #endregion

        protected override PolymorphicModuleData OnInitializeDerivedModuleData(string id)
        {
            pickData = new BlobPickModuleData
            {
                moduleType = ModuleType.Normal,
                moduleID = id,
            };

            Apply(pickData);
            return pickData;
        }

        protected override bool TryLoadModuleData(PolymorphicModuleData baseData, string rawJson)
        {
            if (!PolymorphicModuleData.TryCast(baseData, rawJson, out BlobPickModuleData data))
            {
                return false;
            }

            pickData = data;
            Apply(pickData);
            moduleData = pickData;
            return true;
        }

        private void Apply(BlobPickModuleData value)
        {
            currentMode.Value = System.Enum.IsDefined(typeof(PickMode), value.mode)
                ? (PickMode)value.mode
                : PickMode.Largest;
            currentIndex.Value = Mathf.Max(0, value.index);
            indexInput.Value = currentIndex.Value;
        }

        /// <summary>
        /// Order: the subscriptions are attached before Apply so they see the loaded values, then
        /// defaults are published before any blob data arrives.
        /// </summary>
        protected override void SetupEvent()
        {
            blobsInput.OnDisconnect.Subscribe(_ =>
            {
                builtVersion = -1;
                // Published right away, because Update returns early on a null input and would
                // never send the defaults.
                PublishMissing();
            })
            .AddTo(this);

            indexInput.OnIntChanged.Subscribe(v =>
            {
                // An input of -3 stores 0 and rewrites the port to 0.
                int clamped = Mathf.Max(0, v);
                currentIndex.Value = clamped;
                // Present the clamped value back on the port so it does not
                // sit below 0 while the stored value is actually clamped.
                if (clamped != v)
                {
                    indexInput.Value = clamped;
                }
            }).AddTo(this);

            currentIndex.Subscribe(v =>
            {
                int clamped = Mathf.Max(0, v);
                if (clamped != v)
                {
                    // Re-entrant Subscribe fires again with the clamped value,
                    // which then takes the else branch below.
                    currentIndex.Value = clamped;
                    return;
                }

                indexInput.Value = v;
                rebuildRequested = true;
            }).AddTo(this);

            currentMode.Subscribe(v =>
            {
                if (!System.Enum.IsDefined(typeof(PickMode), v))
                {
                    currentMode.Value = PickMode.Largest;
                    return;
                }

                rebuildRequested = true;
            }).AddTo(this);

            Apply(pickData);
            PublishMissing();
        }

        private void Update()
        {
            BlobData blobs = blobsInput.Value;
            // With no input, the outputs keep their last published values and any pending rebuild
            // stays pending.
            if (blobs == null)
            {
                return;
            }

            if (!rebuildRequested && blobs.Version == builtVersion)
            {
                return;
            }

            rebuildRequested = false;
            builtVersion = blobs.Version;

            int picked = Find(blobs);
            if (picked < 0)
            {
                PublishMissing();
                return;
            }

            BlobData.Blob blob = blobs.Blobs[picked];
            PublishDetected(true);
            // Centre, area, width and height are clamped to 0..1; age is passed through as is.
            PublishFloats(
                Mathf.Clamp01(blob.center.x),
                Mathf.Clamp01(blob.center.y),
                Mathf.Clamp01(blob.area),
                blob.age,
                Mathf.Clamp01(blob.size.x),
                Mathf.Clamp01(blob.size.y));
        }

        /// <summary>
        /// Returns a list position, or -1 when there are no blobs or no match.
        /// </summary>
        private int Find(BlobData blobs)
        {
            if (blobs.Count == 0)
            {
                return -1;
            }

            switch (currentMode.Value)
            {
                case PickMode.ByIndex:
                {
                    int index = currentIndex.Value;
                    // An index of 3 with 3 blobs is out of range and returns -1.
                    return index < blobs.Count ? index : -1;
                }
                case PickMode.ById:
                {
                    int id = currentIndex.Value;
                    // Returns the first blob in list order with that id.
                    for (int i = 0; i < blobs.Count; i++)
                    {
                        if (blobs.Blobs[i].id == id)
                        {
                            return i;
                        }
                    }
                    return -1;
                }
                default:
                {
                    // On ties the earliest blob wins: areas [0.2, 0.5, 0.5] give 1.
                    int best = 0;
                    for (int i = 1; i < blobs.Count; i++)
                    {
                        if (blobs.Blobs[i].area > blobs.Blobs[best].area)
                        {
                            best = i;
                        }
                    }
                    return best;
                }
            }
        }

        private void PublishMissing()
        {
            PublishDetected(false);
            // Centre 0.5 and full width and height describe the whole frame.
            PublishFloats(0.5f, 0.5f, 0f, 0f, 1f, 1f);
        }

        private void PublishDetected(bool detected)
        {
            if (hasPublishedDetected && publishedDetected == detected)
                return;
            hasPublishedDetected = true;
            publishedDetected = detected;
            detectedOutput.OnNext(detected);
        }

        // Only publishes floats that differ from the last published value.
        private void PublishFloats(
            float centerX,
            float centerY,
            float size,
            float age,
            float width,
            float height)
        {
            // Because of the Approximately tolerance, a change too small to pass that test is not
            // sent.
            if (!Mathf.Approximately(publishedCenterX, centerX))
            {
                publishedCenterX = centerX;
                centerXOutput.OnNext(centerX);
            }
            if (!Mathf.Approximately(publishedCenterY, centerY))
            {
                publishedCenterY = centerY;
                centerYOutput.OnNext(centerY);
            }
            if (!Mathf.Approximately(publishedSize, size))
            {
                publishedSize = size;
                sizeOutput.OnNext(size);
            }
            if (!Mathf.Approximately(publishedAge, age))
            {
                publishedAge = age;
                ageOutput.OnNext(age);
            }
            if (!Mathf.Approximately(publishedWidth, width))
            {
                publishedWidth = width;
                widthOutput.OnNext(width);
            }
            if (!Mathf.Approximately(publishedHeight, height))
            {
                publishedHeight = height;
                heightOutput.OnNext(height);
            }
        }

        public override void InitCustomUI()
        {
            VisualElement root = new();
            // Only the mode has a control here; the index is set through its input port.
            root.Add(ModuleUIHelper.CreateEnumDropdown<PickMode>(currentMode, this));
            GeneratedNode.AddContent(root);
        }

        public override void RefreshFromData()
        {
            Apply(pickData);
        }

        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            // The passed object becomes pickData and is filled from the live properties.
            pickData = (BlobPickModuleData)md;
            pickData.mode = (int)currentMode.Value;
            pickData.index = currentIndex.Value;
            return pickData;
        }

        protected override void OnModuleDestroy()
        {
            // Output ports are not disposed here; only the two input ports are.
            blobsInput.Dispose();
            indexInput.Dispose();
        }
    }
}
