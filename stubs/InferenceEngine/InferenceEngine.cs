// Stand-in for Unity Inference Engine (Unity.InferenceEngine, formerly Sentis): tensors and shapes hold real data and
// functional graphs record their structure, but there is no model reader and no backend: loading a model file
// throws (FileNotFoundException when it is missing, IOException otherwise) and a worker cannot run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.InferenceEngine
{
    public enum BackendType { GPUCompute, GPUPixel, CPU }

    public partial class ModelAsset : ScriptableObject { }

    public partial class Model
    {
        public partial class Input { public string name; }
        public partial class Output { public string name; }

        public List<Input> inputs = new List<Input>();
        public List<Output> outputs = new List<Output>();
    }

    public static partial class ModelLoader
    {
        public static Model Load(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Model file not found", path);
            throw new IOException($"Cannot read model '{path}': this stand-in has no model reader");
        }

        public static Model Load(ModelAsset modelAsset)
        {
            if (modelAsset == null) throw new ArgumentNullException(nameof(modelAsset));
            throw new IOException($"Cannot read model asset '{modelAsset.name}': this stand-in has no model reader");
        }
    }

    public partial struct TensorShape
    {
        readonly int[] _dims;

        public TensorShape(params int[] dims) { _dims = (int[])dims.Clone(); }

        public int rank => _dims?.Length ?? 0;
        public int length => _dims == null ? 0 : _dims.Aggregate(1, (a, d) => a * d);
        public int this[int axis] => _dims[axis < 0 ? axis + rank : axis];

        public override string ToString() => "(" + string.Join(", ", _dims ?? Array.Empty<int>()) + ")";
    }

    public abstract partial class Tensor : IDisposable
    {
        public TensorShape shape { get; protected set; }
        public abstract void Dispose();
    }

    public partial class Tensor<T> : Tensor where T : unmanaged
    {
        T[] _data;

        public Tensor(TensorShape shape, T[] srcData = null)
        {
            if (srcData != null && srcData.Length < shape.length)
                throw new ArgumentException($"Data has {srcData.Length} elements; shape {shape} needs {shape.length}");
            this.shape = shape;
            _data = new T[shape.length];
            if (srcData != null) Array.Copy(srcData, _data, shape.length);
        }

        T[] Data => _data ?? throw new ObjectDisposedException(nameof(Tensor));

        public T[] DownloadToArray() => (T[])Data.Clone();

        public Task<Tensor<T>> ReadbackAndCloneAsync() => Task.FromResult(new Tensor<T>(shape, Data));

        public override void Dispose() { _data = null; }
    }

    public partial class Worker : IDisposable
    {
        public Worker(Model model, BackendType backendType)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
        }

        static NotSupportedException NoBackend() => new NotSupportedException("No inference backend in this stand-in");

        public void SetInput(string name, Tensor input) => throw NoBackend();
        public void Schedule(params Tensor[] inputs) => throw NoBackend();
        public IEnumerator ScheduleIterable(params Tensor[] inputs) => throw NoBackend();
        public Tensor PeekOutput() => throw NoBackend();
        public Tensor PeekOutput(string name) => throw NoBackend();
        public void Dispose() { }
    }

    /// <summary>A node of a functional graph: an input, a constant, an operator or a model output.</summary>
    public partial class FunctionalTensor
    {
        internal readonly string Op;
        internal readonly FunctionalTensor[] Operands;

        internal FunctionalTensor(string op, params FunctionalTensor[] operands) { Op = op; Operands = operands; }

        public static FunctionalTensor operator -(FunctionalTensor a, FunctionalTensor b) => new FunctionalTensor("Sub", a, b);
        public static FunctionalTensor operator /(FunctionalTensor a, FunctionalTensor b) => new FunctionalTensor("Div", a, b);
    }

    public static partial class Functional
    {
        /// <summary>
        /// This stub does not keep the tensor's values. Inference Engine's Functional.Constant
        /// embeds them in the graph as a constant.
        /// </summary>
        public static FunctionalTensor Constant(Tensor tensor) => new FunctionalTensor("Constant");

        public static FunctionalTensor[] Forward(Model model, params FunctionalTensor[] inputs)
        {
            if (inputs.Length != model.inputs.Count)
                throw new ArgumentException($"Model has {model.inputs.Count} inputs; {inputs.Length} given");
            return model.outputs.Select(o => new FunctionalTensor("Forward:" + o.name, inputs)).ToArray();
        }
    }

    public partial class FunctionalGraph
    {
        readonly Model _model = new Model();

        public FunctionalTensor[] AddInputs(Model model)
        {
            return model.inputs.Select(i =>
            {
                _model.inputs.Add(new Model.Input { name = i.name });
                return new FunctionalTensor("Input:" + i.name);
            }).ToArray();
        }

        /// <summary>
        /// This stub records only the output's name and ignores the output node. In Inference
        /// Engine, the output's computation is compiled into the model that Compile returns.
        /// </summary>
        public void AddOutput(FunctionalTensor output, string name) => _model.outputs.Add(new Model.Output { name = name });

        public Model Compile() => _model;
    }

    public static partial class TextureConverter
    {
        public static Tensor<float> ToTensor(Texture texture, int width = -1, int height = -1, int channels = -1) =>
            throw new NotSupportedException("No GPU texture conversion in this stand-in");

        public static void RenderToTexture(Tensor tensor, RenderTexture renderTexture) =>
            throw new NotSupportedException("No GPU texture conversion in this stand-in");
    }
}
