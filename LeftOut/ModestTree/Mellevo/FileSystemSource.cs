/*
 * Enumerates two source options, Http and Pipeline; Http is the default value.
 */
using System;
using ModestTree;
using Object = System.Object;

namespace ModestTree.Mellevo
{
    public enum FileSystemSource
    {
        Http,
        Pipeline,
    }
}
