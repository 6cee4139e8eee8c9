using System;

namespace MobileThinClient.Models
{
    public class MainPageMenuItem
    {
        public string Title { get; set; }

        /// <summary>
        /// The view model that the entry opens.
        /// </summary>
        public Type TargetType { get; set; }

        /// <summary>
        /// Opens TargetType.
        /// </summary>
        public Action<Type> Method { get; set; }

        /// <summary>
        /// True while the entry's page is the one shown.
        /// </summary>
        public bool Selected { get; set; }
    }
}
