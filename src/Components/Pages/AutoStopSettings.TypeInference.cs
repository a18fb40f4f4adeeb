// The helpers that AutoStopSettings.razor.cs calls to open its inputs with an inferred value type,
// in the form the Razor compiler writes them
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings
{
    /// <summary>
    /// Each helper opens one generic input and lets TValue be inferred from the bound value. seq
    /// places the component and each __seqN places one attribute; these numbers must be the same on
    /// every render so the diff can match frames.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Opens an InputSelect with a class, a two-way binding through AddBinding and the option
        /// markup as ChildContent, then closes it, so each call adds exactly one complete
        /// component.
        /// </summary>
        public static void CreateInputSelect_0<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, TValue __arg1, int __seq2, EventCallback<TValue> __arg2, int __seq3, Expression<Func<TValue>> __arg3, int __seq4, RenderFragment __arg4)
        {
            __builder.OpenComponent<InputSelect<TValue>>(seq);
            __builder.AddAttribute(__seq0, "class", __arg0);
            // Value, ValueChanged and ValueExpression go in together: InputBase needs
            // ValueExpression to find the bound field in its EditContext and throws while setting
            // parameters if it is missing.
            AddBinding(__builder, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3);
            __builder.AddComponentParameter(__seq4, "ChildContent", __arg4);
            __builder.CloseComponent();
        }

        /// <summary>
        /// Forwards unchanged to CreateInputSelect_0, as _3, _4 and _5 also do, so a change to the
        /// select layout there affects all five helpers.
        /// </summary>
        public static void CreateInputSelect_1<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, TValue __arg1, int __seq2, EventCallback<TValue> __arg2, int __seq3, Expression<Func<TValue>> __arg3, int __seq4, RenderFragment __arg4)
            => CreateInputSelect_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4);

        /// <summary>
        /// Opens an InputNumber whose min, max and step are passed as object and collected as extra
        /// attributes, so they reach the rendered number element as plain HTML attributes.
        /// </summary>
        public static void CreateInputNumber_2<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, object __arg1, int __seq2, object __arg2, int __seq3, object __arg3, int __seq4, TValue __arg4, int __seq5, EventCallback<TValue> __arg5, int __seq6, Expression<Func<TValue>> __arg6)
        {
            __builder.OpenComponent<InputNumber<TValue>>(seq);
            __builder.AddAttribute(__seq0, "class", __arg0);
            __builder.AddAttribute(__seq1, "min", __arg1);
            __builder.AddAttribute(__seq2, "max", __arg2);
            __builder.AddAttribute(__seq3, "step", __arg3);
            AddBinding(__builder, __seq4, __arg4, __seq5, __arg5, __seq6, __arg6);
            __builder.CloseComponent();
        }

        public static void CreateInputSelect_3<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, TValue __arg1, int __seq2, EventCallback<TValue> __arg2, int __seq3, Expression<Func<TValue>> __arg3, int __seq4, RenderFragment __arg4)
            => CreateInputSelect_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4);

        public static void CreateInputSelect_4<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, TValue __arg1, int __seq2, EventCallback<TValue> __arg2, int __seq3, Expression<Func<TValue>> __arg3, int __seq4, RenderFragment __arg4)
            => CreateInputSelect_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4);

        public static void CreateInputSelect_5<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, TValue __arg1, int __seq2, EventCallback<TValue> __arg2, int __seq3, Expression<Func<TValue>> __arg3, int __seq4, RenderFragment __arg4)
            => CreateInputSelect_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4);

        /// <summary>
        /// Works like CreateInputSelect_0 but sets a disabled attribute first, which moves class
        /// and the binding one argument slot later. It cannot forward to _0 because the signatures
        /// differ.
        /// </summary>
        public static void CreateInputSelect_6<TValue>(RenderTreeBuilder __builder, int seq, int __seq0, object __arg0, int __seq1, object __arg1, int __seq2, TValue __arg2, int __seq3, EventCallback<TValue> __arg3, int __seq4, Expression<Func<TValue>> __arg4, int __seq5, RenderFragment __arg5)
        {
            __builder.OpenComponent<InputSelect<TValue>>(seq);
            __builder.AddAttribute(__seq0, "disabled", __arg0);
            __builder.AddAttribute(__seq1, "class", __arg1);
            AddBinding(__builder, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4);
            __builder.AddComponentParameter(__seq5, "ChildContent", __arg5);
            __builder.CloseComponent();
        }

        /// <summary>
        /// Writes the current value, the callback that receives edits and the expression naming the
        /// bound member, each at its own sequence number. All three share TValue, so a callback or
        /// expression of another type will not compile.
        /// </summary>
        private static void AddBinding<TValue>(RenderTreeBuilder __builder, int __seq0, TValue __arg0, int __seq1, EventCallback<TValue> __arg1, int __seq2, Expression<Func<TValue>> __arg2)
        {
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "ValueChanged", __arg1);
            __builder.AddComponentParameter(__seq2, "ValueExpression", __arg2);
        }
    }
}
