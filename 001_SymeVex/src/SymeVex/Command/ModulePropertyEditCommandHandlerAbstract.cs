/*
 * Common state for the input handlers: the subscriptions from the last SelectInput call, the
 * first-change flag, and the text at selection.
 */
using TMPro;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace SymeVex.Command
{
    public abstract class ModulePropertyEditCommandHandlerAbstract : MonoBehaviour
    {
        protected bool isFirstInput = false;
        /// <summary>
        /// Disposed at the start of each SelectInput call, so only one field's changes are handled
        /// at a time.
        /// </summary>
        protected List<IDisposable> disposables = new List<IDisposable>();

        protected string preStr;

        public abstract void SelectInput(string moduleGUID, TMP_InputField inputField);
    }
}
