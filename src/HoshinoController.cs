/*
 * Unity component whose only state is one public integer counter.
 */
using UnityEngine;

namespace HoshinoEnforcer
{
    public class HoshinoController : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes this public field, so a saved Inspector value replaces the zero.
        /// </summary>
        public int consecutiveShrineFails = 0;
    }
}
