/*
 * Holds one value per theme in inspector fields and returns the one for the current theme. The
 * generic selector gathers the fields into an array in a fixed order and indexes it with
 * ThemeInfo.currentIndex. The serializable subclasses fix the type so Unity can show them.
 */
using System;
using UnityEngine;

public class ThemeSelectObject:MonoBehaviour
{

    public class ThemeObjectSelector<T>
    {
        [Header("Brakes")] public T dustyCanyon;
        public T magicFields;
        public T apocalypseDown;
        public T spookyFields;
        public T chinaTheme;
        public T noirTheme;
        public T retroFuture;
        public T indy;
        public T july;
        public T outback;
        [Header("Rider")] public T nevada;
        public T sinCityTheme;
        
        [Header("Common")]
        public T failyFields;

        public T frostySteeps;
        public T japanTheme;
        public T xmas;

        /// <summary>
        /// Built on first read and kept, so later field changes aren't seen. nevada and
        /// sinCityTheme aren't included.
        /// </summary>
        private T[] _objects;

        protected T[] objects
        {
            get
            {
                if (_objects == null)
                {
                    _objects = new T[]
                    {
                        failyFields,
                        dustyCanyon,
                        frostySteeps,
                        magicFields, 
                        apocalypseDown,
                        spookyFields,
                        xmas,
                        chinaTheme,
                        japanTheme,
                        noirTheme,
                        retroFuture,
                        indy,
                        july,
                        outback
                    };
                }

                return _objects;
            }
        }

        public virtual T result
        {
            get
            {
                // objects is evaluated before the index, so _objects exists when its length is
                // read. When the theme count differs from the array length, failyFields is
                // returned.
                return objects[ThemeInfoSet.instance.data.Length != _objects.Length ? 0 : ThemeInfo.currentIndex];
            }
        }
	
    }
    
    [Serializable]
    public class ThemeSelectGameObjectArray : ThemeObjectSelector<GameObject[]>
    {
       
    }
    [Serializable]
    public class ThemeSelectBool : ThemeObjectSelector<bool>
    {
       
    }
    
    [Serializable]
    public class ThemeSelectString : ThemeObjectSelector<string>
    {
       
    }
}
