/*
 * Drives UiBridge by calling its Tick once per Unity frame.
 */
using System;
using UnityEngine;

namespace FmFc
{
    public class FmFcRunner : MonoBehaviour
    {
        public FmFcRunner(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            UiBridge.Tick();
        }
    }
}
