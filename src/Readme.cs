/*
 * Serializable asset data for a readme: an icon, a title, and sections that each hold a heading,
 * text, link text and URL.
 */
using System;
using UnityEngine;

public class Readme : ScriptableObject
{
#pragma warning disable 108
    public Texture2D icon;
    public string title;
    public Section[] sections;
#pragma warning restore 108
    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }
}
