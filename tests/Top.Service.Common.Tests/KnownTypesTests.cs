/*
 * Declares a small service contract whose known types the provider gathers from the assembly and
 * namespace named in the attribute. The test checks which types are collected and that a derived
 * data contract then serializes through its base type.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel;
using Top.Service.Common.Tests.KnownTypes;
using Xunit;

namespace Top.Service.Common.Tests.KnownTypes
{
    [ServiceContract]
    [ServiceKnownTypesProviderAssistant("Top.Service.Common.Tests", "Top.Service.Common.Tests.KnownTypes")]
    public interface IDrawingService
    {
        [OperationContract]
        Shape Largest(Drawing drawing);
    }

    public class Drawing
    {
        public Label Caption { get; set; }
        public SessionPrincipal Owner { get; set; }
    }

    public class Label
    {
    }

    [DataContract]
    public class Shape
    {
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class Circle : Shape
    {
        [DataMember]
        public double Radius { get; set; }
    }

    public class SessionPrincipal : GenericPrincipal
    {
        public SessionPrincipal() : base(new GenericIdentity("ann"), null)
        {
        }
    }

    /// <summary>
    /// Derived from SessionPrincipal inside the searched namespace, yet the expected set leaves it
    /// out.
    /// </summary>
    public class AdminPrincipal : SessionPrincipal
    {
    }
}

namespace Top.Service.Common.Tests
{
    /// <summary>
    /// Derives from Shape but lies outside the searched namespace; the test expects it to be left
    /// out.
    /// </summary>
    public class OtherShape : Shape
    {
    }

    public class KnownTypesTests
    {
        [Fact]
        public void ContractClassesTheirPropertiesAndDerivedClassesOfTheNamespaceAreKnown()
        {
            Type[] known = ServiceKnownTypesProvider.GetKnownTypes(typeof(IDrawingService));

            // Sorted by name, the set must be exactly Circle, Drawing, Label, SessionPrincipal and
            // Shape: the contract's parameter and return types, Drawing's property types, and
            // Circle as a subclass of Shape.
            Assert.Equal(new[] { typeof(Circle), typeof(Drawing), typeof(Label), typeof(SessionPrincipal), typeof(Shape) }, known.OrderBy(t => t.Name));

            // The root type is Shape, so the serializer can write a Circle only because Circle is
            // among the known types.
            var serializer = new DataContractSerializer(typeof(Shape), known);
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new Circle { Name = "c", Radius = 2 });
            stream.Position = 0;
            Circle back = Assert.IsType<Circle>(serializer.ReadObject(stream));
            Assert.Equal(2, back.Radius);
        }
    }
}
