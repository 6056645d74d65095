/*
 * Holds one goal: its title and hint, completion and progress callbacks, reward and build id.
 */
using System;
using UnityEngine;

namespace WelraTo
{
    public class Objective
    {
        public string title;
        public string hint;
        public Func<bool> done;
        public Func<float> progress;
        public float reward;
        public string buildId;
    }
}
