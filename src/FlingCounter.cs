/*
 * Adds no members of its own; all behaviour comes from Counter.
 */
using UnityEngine;

public class FlingCounter : Counter
{
    
}
