/*
 * Plain value holder for a prop's scale, position and rotation vectors.
 */
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;

namespace CalviLor
{
    public struct PropTransformSnapshot
    {
        public Vector3 scale;
        public Vector3 pos;
        public Vector3 rot;
    }
}
