/*
 * An abstract module that turns a shader into an editable effect. It creates a material from the
 * shader and lists every property whose name starts with an underscore. It sorts those properties
 * by type and builds one input row for each color, float, vector and texture property. Each row
 * writes to the material, and the color, float and vector rows also update a cached value list.
 * Those cached lists go into the save data, and Init writes saved values back onto the material by
 * index. SetFirstProperties reads fxMaterial and the per-type property lists, which
 * InitFxShaderModule and CratePropertyInPoints fill. Derived classes supply CustomInit,
 * CustomUpdate and NeedsBackBuffer.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Vector4 = UnityEngine.Vector4;

namespace SymeVex.ModularSystem
{
    //FxShaderModuleManagerAbstract
    public abstract class FxShaderModuleManagerAbstract : Module
    {
        //--Serialized
        [SerializeField] private FxShaderModuleData fxShaderModuleData;
        /// <summary>
        /// Upstream source of material add and remove events and of fx-enable changes, all of which
        /// are forwarded to materialListChangedOutput.
        /// </summary>
        [SerializeField] private MaterialListChangedInput materialListChangedInput;
        /// <summary>
        /// A local on/off input whose values go to the same output stream as the upstream fx-enable
        /// changes.
        /// </summary>
        [SerializeField] private BoolInput boolInput;
        [SerializeField] private MaterialListChangedOutput materialListChangedOutput;
        /// <summary>
        /// After InitFxShaderModule this list holds this module's own material at index 0, followed
        /// by materials added upstream. The output's outputMaterialList points to this same list
        /// instance, so the output sees every change made here.
        /// </summary>
        [SerializeField] private List<Material> outputMatList = new List<Material>();

        /// <summary>
        /// moduleRectTrans grows 25 units in height for each input row created, and the label shows
        /// the shader name.
        /// </summary>
        [Space]
        [SerializeField] private RectTransform moduleRectTrans;
        [SerializeField] private TMP_Text text;

        /// <summary>
        /// The input prefabs are instantiated under inPointsTrans, one for each property of the
        /// matching type.
        /// </summary>
        [SerializeField] private GameObject fxColorInputPrefab;
        [SerializeField] private GameObject fxFloatInputPrefab;
        [SerializeField] private GameObject fxVector4InputPrefab;
        [FormerlySerializedAs("renderTextureInputPrefab")] [SerializeField] private GameObject fxRenderTextureInputPrefab;

        [Header("RunTime")]
        [SerializeField] private Material fxMaterial;

        /// <summary>
        /// materialProperties holds every underscore-prefixed property in shader index order,
        /// before it is sorted into the typed lists below.
        /// </summary>
        [Space]
        private List<ShaderMaterialPropertyInfomation> materialProperties = new List<ShaderMaterialPropertyInfomation>();
        /// <summary>
        /// The order within each typed list sets the index of its value in colors, floats or
        /// vector4s and in the saved data.
        /// </summary>
        [SerializeField] private List<ShaderMaterialPropertyInfomation> color_materialProperties = new List<ShaderMaterialPropertyInfomation>();
        [SerializeField] private List<ShaderMaterialPropertyInfomation> float_materialProperties = new List<ShaderMaterialPropertyInfomation>();
        [SerializeField] private List<ShaderMaterialPropertyInfomation> range_materialProperties = new List<ShaderMaterialPropertyInfomation>();
        [SerializeField] private List<ShaderMaterialPropertyInfomation> vector4_materialProperties = new List<ShaderMaterialPropertyInfomation>();
        [SerializeField] private List<ShaderMaterialPropertyInfomation> texture_materialProperties = new List<ShaderMaterialPropertyInfomation>();
        
        
        /// <summary>
        /// Matches names that begin with "_", so shader properties without that prefix are skipped.
        /// </summary>
        Regex regex = new Regex("^_");


        /// <summary>
        /// These lists mirror the current material values, so colors[i] belongs to
        /// color_materialProperties[i]. The same holds for floats and vector4s, and these lists are
        /// what gets saved.
        /// </summary>
        private List<Color> colors = new List<Color>();
        private List<float> floats = new List<float>();
        private List<Vector4> vector4s = new List<Vector4>();
        
        private List<RenderTexture> renderTextures = new List<RenderTexture>();

        /// <summary>
        /// Each derived effect states whether it reads the back buffer.
        /// </summary>
        public abstract bool NeedsBackBuffer { get; }
        
        
        [Serializable]
        public class FxShaderModuleData : PolymorphicModuleData
        {
            /// <summary>
            /// Saved values, parallel by index to the typed property lists of the same shader.
            /// </summary>
            public List<Color> colors = new List<Color>();
            public List<float> floats = new List<float>();
            public List<UnityEngine.Vector4> vector4s = new List<Vector4>();
        }
        
        public override void Init(PolymorphicModuleData _moduleData, string rawJson, string id)
        {
            // A fresh data object is built first, and base.Init gets nulls, so identity fields are
            // set on this object afterwards.
            fxShaderModuleData = new FxShaderModuleData();
            base.Init(null, null, id);
            fxShaderModuleData.moduleType = ModuleType.FxShader;
            fxShaderModuleData.moduleID = id;


            if (_moduleData == null)
            {
                // A brand-new module gets a random GUID as 32 hex digits without hyphens (format
                // "N") and takes its name from the GameObject.
                fxShaderModuleData.guidStr = Guid.NewGuid().ToString("N");
                fxShaderModuleData.moduleName = gameObject.name;
            }
            else
            {
                // On success the loaded data replaces the fresh object, and its saved values are
                // applied.
                if (PolymorphicModuleData.TryCast(_moduleData, rawJson, out FxShaderModuleData data))
                {
                    fxShaderModuleData = data;

                    // Colors, floats and vectors are restored by index, and every texture property
                    // is reset to the white texture.
                    SetFirstProperties(color_materialProperties, data.colors);
                    SetFirstProperties(float_materialProperties, data.floats);
                    SetFirstProperties(vector4_materialProperties, data.vector4s);
                    SetFirstProperties(texture_materialProperties);
                    
                    this.gameObject.transform.localPosition = fxShaderModuleData.position;
                    this.SetupMidiFromModuleData(fxShaderModuleData);
                }
                else
                {
                    // If the cast fails, the fresh data object built above is kept.
                    Debug.LogError("キャスト失敗");
                }

            }

            // Hands the data to the base class so it can be saved later.
            moduleData = fxShaderModuleData;

            // Runs after the data has been restored, so derived setup sees the loaded state.
            CustomInit();
        }

        private void Update()
        {
            // Forwards each frame to the derived class.
            CustomUpdate();
        }


        /// <summary>
        /// Nothing is wired here; the subscriptions are made in InitFxShaderModule.
        /// </summary>
        protected override void SetupEvent()
        {
            
        }

        public abstract void CustomInit();
        public abstract void CustomUpdate();

        /// <summary>
        /// Creates the material, resets the output list so it holds only that material, wires the
        /// material-list and enable forwarding, and then builds the property inputs.
        /// </summary>
        public void InitFxShaderModule(Shader targetShader)
        {
            fxMaterial = new Material(targetShader);

            outputMatList.Clear();
            outputMatList.Add(fxMaterial);
            materialListChangedOutput.outputMaterialList = outputMatList;

            //Materialのアウトプット
            materialListChangedInput.OnMaterialListAdd.Subscribe((m) =>
            {
                // Upstream materials are appended after this module's own material and passed
                // downstream.
                outputMatList.AddRange(m);
                materialListChangedOutput.OnAdd(m);
            });
            materialListChangedInput.OnMaterialListRemove.Subscribe((m) =>
            {
                foreach (var material in m)
                {
                    // RemoveAll drops every occurrence, so a material added twice goes away in one
                    // removal.
                    outputMatList.RemoveAll((value) => value == material);
                }
                
                materialListChangedOutput.OnRemove(m);
            });
            
            // Upstream fx-enable changes and the local bool input both feed the same OnNext.
            materialListChangedInput.OnFxEnableChanged.Subscribe((value) =>
            {
                materialListChangedOutput.OnNext(value);
            }).AddTo(this);
            
            boolInput.OnBoolChanged.Subscribe((value) =>
            {
                materialListChangedOutput.OnNext(value);
            }).AddTo(this);

            //シェーダー名表示
            //生成

            CratePropertyInPoints(targetShader);
        }

        /// <summary>
        /// Finds the properties, sorts them by type, and then creates one row for each color,
        /// float, vector and texture property, growing the module height for each.
        /// </summary>
        private void CratePropertyInPoints(Shader targetShader)
        {
            //生成
            text.text = targetShader.name;
            // Both steps append to the lists rather than replace them.
            FindShaderProperties(targetShader);
            foreach (var property in materialProperties)
            {
                //シェーダの分類（Range,Float,Color...）
                DivideProperties(property);
            }

            int index;
            index = 0;
            foreach (var property in color_materialProperties)
            {
                // Copies the index for each row, because the lambda would otherwise capture the
                // shared index variable and read its final value. With two colors, the first row
                // writes colors[0] and the second writes colors[1].
                int capturedIndex = index;
                FxColorInput fxCol =
                    Instantiate(fxColorInputPrefab, new Vector3(0f, 0f, 0f), Quaternion.identity, inPointsTrans)
                        .GetComponent<FxColorInput>();
                fxCol.OnColorChanged.Subscribe((value) =>
                {
                    colors[capturedIndex] = value;
                    fxMaterial.SetColor(property.PropertyID, value);
                });
                fxCol.Text.text = property.PropertyName;
                Vector2 size = moduleRectTrans.sizeDelta;
                // Each row adds 25 to the height, so 3 colors and 2 floats add 125.
                size.y += 25;
                moduleRectTrans.sizeDelta = size;
                // The shader default is appended, so the slot exists before the row's callback can
                // write to colors[capturedIndex].
                colors.Add(fxMaterial.GetColor(property.PropertyID));
                index++;
            }


            index = 0;
            foreach (var property in float_materialProperties)
            {
                int capturedIndex = index;
                FxFloatInput fxFloat =
                    Instantiate(fxFloatInputPrefab, new Vector3(0f, 0f, 0f), Quaternion.identity, inPointsTrans)
                        .GetComponent<FxFloatInput>();
                fxFloat.OnFloatChanged.Subscribe((value) =>
                {
                    floats[capturedIndex] = value;
                    fxMaterial.SetFloat(property.PropertyID, value);
                });
                fxFloat.Text.text = property.PropertyName;
                Vector2 size = moduleRectTrans.sizeDelta;
                size.y += 25;
                moduleRectTrans.sizeDelta = size;
                floats.Add(fxMaterial.GetFloat(property.PropertyID));
                index++;
            }


            index = 0;
            foreach (var property in vector4_materialProperties)
            {
                int capturedIndex = index;
                FxVector4Input fxVector4 =
                    Instantiate(fxVector4InputPrefab, new Vector3(0f, 0f, 0f), Quaternion.identity, inPointsTrans)
                        .GetComponent<FxVector4Input>();
                fxVector4.OnVector4Changed.Subscribe((value) =>
                {
                    vector4s[capturedIndex] = value;
                    fxMaterial.SetVector(property.PropertyID, value);
                });
                fxVector4.Text.text = property.PropertyName;
                Vector2 size = moduleRectTrans.sizeDelta;
                size.y += 25;
                moduleRectTrans.sizeDelta = size;
                vector4s.Add(fxMaterial.GetVector(property.PropertyID));
                index++;
            }


            // Texture values are not cached or saved. A disconnect puts the white texture back.
            foreach (var property in texture_materialProperties)
            {
                FxRenderTextureInput fxRendText =
                    Instantiate(fxRenderTextureInputPrefab, new Vector3(0f, 0f, 0f), Quaternion.identity,
                            inPointsTrans)
                        .GetComponent<FxRenderTextureInput>();
                fxRendText.OnRenderTextureChanged.Subscribe((value) =>
                {
                    fxMaterial.SetTexture(property.PropertyID, value);
                }).AddTo(this);
                fxRendText.Text.text = property.PropertyName;
                fxRendText.OnDisconnect.Subscribe((value) =>
                {
                    fxMaterial.SetTexture(property.PropertyID, Texture2D.whiteTexture);
                }).AddTo(this);
                Vector2 size = moduleRectTrans.sizeDelta;
                size.y += 25;
                moduleRectTrans.sizeDelta = size;
            }
        }

        /// <summary>
        /// Goes through every shader property and records the name, integer ID and type of each one
        /// whose name starts with "_".
        /// </summary>
        private void FindShaderProperties(Shader targetShader)
        {
            int count = targetShader.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                string propName = targetShader.GetPropertyName(i);
                ShaderPropertyType propertyType = targetShader.GetPropertyType(i);


                if (regex.IsMatch(propName))
                {
                    var shaderPro = new ShaderMaterialPropertyInfomation();
                    shaderPro.PropertyName = propName;
                    // The cached ID lets the later Set and Get calls avoid looking up the name
                    // each time.
                    shaderPro.PropertyID = Shader.PropertyToID(propName);
                    shaderPro.ShaderPropertyType = propertyType;
                    this.materialProperties.Add(shaderPro);
                }
            }
        }

        /// <summary>
        /// Adds the property to the list that matches its type. Any type not listed here is
        /// dropped.
        /// </summary>
        private void DivideProperties(ShaderMaterialPropertyInfomation property)
        {
            if (property.ShaderPropertyType == ShaderPropertyType.Color)
            {
                this.color_materialProperties.Add(property);
            }
            else if (property.ShaderPropertyType == ShaderPropertyType.Float)
            {
                this.float_materialProperties.Add(property);
            }
            else if (property.ShaderPropertyType == ShaderPropertyType.Range)
            {
                this.range_materialProperties.Add(property);
            }
            else if (property.ShaderPropertyType == ShaderPropertyType.Vector)
            {
                this.vector4_materialProperties.Add(property);
            }
            else if (property.ShaderPropertyType == ShaderPropertyType.Texture)
            {
                // _MainTex gets no input row.
                if (property.PropertyName == "_MainTex") return;
                this.texture_materialProperties.Add(property);
            }
        }

        /// <summary>
        /// Writes the live value lists into the save data. They are assigned by reference, not
        /// copied.
        /// </summary>
        protected override PolymorphicModuleData GetDerivedModuleData(PolymorphicModuleData md)
        {
            fxShaderModuleData = (FxShaderModuleData)md;

            fxShaderModuleData.colors = colors;
            fxShaderModuleData.floats = floats;
            fxShaderModuleData.vector4s = vector4s;

            md = fxShaderModuleData;
            return md;
        }


        private void OnDestroy()
        {
            // Materials made with new Material are destroyed here.
            Destroy(fxMaterial);
        }


        //==========================================================================================================

        #region SETTER

        private void SetFirstProperties(List<ShaderMaterialPropertyInfomation> smpiList, List<Color> colList)
        {
            // Writes saved value i to the material and to colors[i] for each color property in
            // order. A type mismatch is logged but does not stop the loop, and colList and colors
            // must be at least as long as smpiList.
            int i = 0;
            foreach (var property in smpiList)
            {
                if (property.ShaderPropertyType != ShaderPropertyType.Color) Debug.LogError("Propertyが違う");
                fxMaterial.SetColor(property.PropertyID, colList[i]);
                colors[i] = colList[i];
                i++;
            }
        }

        private void SetFirstProperties(List<ShaderMaterialPropertyInfomation> smpiList, List<float> floatList)
        {
            // Same as the color overload, for float properties and the floats list.
            int i = 0;
            foreach (var property in smpiList)
            {
                if (property.ShaderPropertyType != ShaderPropertyType.Float) Debug.LogError("Propertyが違う");
                fxMaterial.SetFloat(property.PropertyID, floatList[i]);
                floats[i] = floatList[i];
                i++;
            }
        }

        private void SetFirstProperties(List<ShaderMaterialPropertyInfomation> smpiList, List<Vector4> vec4List)
        {
            // Same as the color overload, for vector properties and the vector4s list.
            int i = 0;
            foreach (var property in smpiList)
            {
                if (property.ShaderPropertyType != ShaderPropertyType.Vector) Debug.LogError("Propertyが違う");
                fxMaterial.SetVector(property.PropertyID, vec4List[i]);
                vector4s[i] = vec4List[i];
                i++;
            }
        }


        private void SetFirstProperties(List<ShaderMaterialPropertyInfomation> smpiList)
        {
            // Texture values are not saved, so each texture property is simply set to the white
            // texture.
            int i = 0;
            Texture tex = Texture2D.whiteTexture;

            foreach (var property in smpiList)
            {
                if (property.ShaderPropertyType != ShaderPropertyType.Texture) Debug.LogError("Propertyが違う");
                fxMaterial.SetTexture(property.PropertyID, tex);
                i++;
            }
        }

        #endregion
    }

    /// <summary>
    /// The name, cached shader ID and type of one shader property.
    /// </summary>
    [Serializable]
    public class ShaderMaterialPropertyInfomation
    {
        public string PropertyName;
        public int PropertyID;
        public ShaderPropertyType ShaderPropertyType;
    }
}
