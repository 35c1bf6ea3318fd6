/*
 * Describes one drawn object as data: an Id, a handle and type string, style fields, geometry, its
 * own XData and a list of further XData. Every property is a bare wrapper over a private backing
 * field with no checks, so any value, null included, is stored as given. The field defaults give a
 * new instance an empty handle and type, layer "0", color "white", Continuous line type, weight
 * -1, scale 1, and non-null geometry and XData objects.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.CAD.Models
{
    // One drawn object: id/handle + style (layer/color/line/weight) + geometry + XData + ForeignXData sidecar.
    public sealed class CadEntityDocument
    {
        /// <summary>
        /// Has no initializer, so it stays Guid.Empty until assigned.
        /// </summary>
        public Guid Id { get; set; }
        private string handle = string.Empty;
        private string entityType = string.Empty;
        private string layer = "0";
        /// <summary>
        /// Defaults to the literal "white", unlike the drawing's CurrentColor default of "byLayer";
        /// nothing here links the two.
        /// </summary>
        private string color = "white";
        private string lineType = "Continuous";
        private float lineWeight = -1f;
        private float lineTypeScale = 1f;
        private CadEntityGeometryDocument geometry = new CadEntityGeometryDocument();
        private CadXData xData = new CadXData();
        /// <summary>
        /// Kept apart from xData and starts as an empty list, not null.
        /// </summary>
        private List<CadXData> foreignXData = new List<CadXData>();
        public string Handle
        {
            get
            {
                return handle;
            }
            set
            {
                handle = value;
            }
        }
        public string EntityType
        {
            get
            {
                return entityType;
            }
            set
            {
                entityType = value;
            }
        }
        public string Layer
        {
            get
            {
                return layer;
            }
            set
            {
                layer = value;
            }
        }
        public string Color
        {
            get
            {
                return this.color;
            }
            set
            {
                this.color = value;
            }
        }
        public string LineType
        {
            get
            {
                return lineType;
            }
            set
            {
                lineType = value;
            }
        }
        public float LineWeight
        {
            get
            {
                return lineWeight;
            }
            set
            {
                lineWeight = value;
            }
        }
        public float LineTypeScale
        {
            get
            {
                return lineTypeScale;
            }
            set
            {
                lineTypeScale = value;
            }
        }
        public CadEntityGeometryDocument Geometry
        {
            get
            {
                return geometry;
            }
            // A null assignment is stored, after which the getter returns null instead of the
            // default object.
            set
            {
                geometry = value;
            }
        }
        public CadXData XData
        {
            get
            {
                return xData;
            }
            set
            {
                xData = value;
            }
        }
        public List<CadXData> ForeignXData
        {
            get
            {
                return foreignXData;
            }
            // Replaces the list reference, so code still holding the old list will no longer see
            // changes made through this property.
            set
            {
                foreignXData = value;
            }
        }
    }
}
