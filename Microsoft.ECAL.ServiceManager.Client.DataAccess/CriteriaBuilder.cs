using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Internal;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.ECAL.ServiceManager.Client.DataAccess
{
    /// <summary>
    /// Instead of string concatenations that would be more out of control in case of criteria, this class allows us to build strongly typed criterias
    /// </summary>
    public class CriteriaBuilder
    {
        /// <summary>
        /// The namespace, it's defaulted to the constant expected
        /// </summary>
        private readonly XNamespace _ns;

        /// <summary>
        /// The criteria we build. We add clausules in the end, but we could built in order too (And may be even mention a clausule more than once with different operator)
        /// </summary>
        private readonly XElement _criteria;

        public CriteriaBuilder()
        {
            // Every element below is created in this namespace; an element built with a bare name
            // would not match the criteria schema, so new elements must also use _ns.
            _ns = "http://Microsoft.EnterpriseManagement.Core.Criteria/";
            // The root stays empty until Add is called; ToString on a fresh builder yields only
            // this element.
            _criteria = new XElement(_ns + "Criteria");
        }

        /// <summary>
        /// Builds the mandatory In Clausule
        /// </summary>
        /// <param name="values"></param>
        /// <param name="relationship">Describes the relationship between objects in criteria.</param>
        /// <param name="isTargetSeedRole">Ids limited to a relationship with new id as seed or old object as seed?</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "List<WrappedManagementObject> is a direct output of object query methods")]
        public XElement In(string relationship, bool isTargetSeedRole, IEnumerable<IDataItem> values)
        {
            // Each item's "Id" is turned into text and parsed as a Guid, so an item with no Id or
            // one that is not a Guid text throws here before any XML is built.
            return In(relationship, isTargetSeedRole, values.Select(o => new Guid(o["Id"].ToString())));
        }

        /// <summary>
        /// Builds the mandatory In Clausule
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="relationship">Describes the relationship between objects in criteria.</param>
        /// <param name="isTargetSeedRole">Ids limited to a relationship with new id as seed or old object as seed?</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "List<WrappedManagementObject> is a direct output of object query methods")]
        public XElement In(string relationship, bool isTargetSeedRole, IEnumerable<Guid> ids)
        {
            // Both null and an empty sequence are rejected with ArgumentNullException, so callers
            // need not tell the two apart; an In with no values is never produced.
            if (ids == null || ids.Any() == false)
            {
                // The ids sequence is enumerated by Any here and again by the loop below, so a
                // lazy sequence runs twice.
                throw new ArgumentNullException(nameof(ids), "No ids specified");
            }

            var inClausule = new XElement(_ns + "In");

            var clausule = new XElement(_ns + "GenericProperty", "Id");

            // With isTargetSeedRole the path adds SeedRole='Target'; for example relationship "R"
            // gives "$Context/Path[Relationship='R' SeedRole='Target']$".
            if (isTargetSeedRole)
            {
                // The relationship name is inserted verbatim, so a name holding a quote would
                // break the path expression.
                clausule.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}' SeedRole='Target']$", relationship));
            }
            else
            {
                clausule.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}']$", relationship));
            }

            inClausule.Add(clausule);

            var values = new XElement(_ns + "Values");

            foreach (var id in ids)
            {
                // Each Guid is written in its default text form, e.g.
                // 00000000-0000-0000-0000-000000000000.
                values.Add(new XElement(_ns + "Value", id));
            }

            inClausule.Add(values);

            var expression = new XElement(_ns + "Expression");
            expression.Add(inClausule);

            return expression;
        }

        /// <summary>
        /// Builds the mandatory In Clausule
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "List<WrappedManagementObject> is a direct output of object query methods")]
        public XElement In(List<IDataItem> values)
        {
            // Unlike the Guid overload, an empty list passes this check and yields an In with an
            // empty Values element.
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values), "No values specified");
            }

            var inClausule = new XElement(_ns + "In");

            // No Path attribute here, so ids are matched against the seed object itself rather
            // than through a relationship.
            inClausule.Add(new XElement(_ns + "GenericProperty", "Id"));

            var valuesClausule = new XElement(_ns + "Values");

            // The raw "Id" value is written with no Guid parsing, so its text form goes in as is;
            // a null Id gives an empty Value element.
            foreach (var id in values.Select(o => o["Id"]))
            {
                valuesClausule.Add(new XElement(_ns + "Value", id));
            }

            inClausule.Add(valuesClausule);

            var expression = new XElement(_ns + "Expression");
            expression.Add(inClausule);

            return expression;
        }

        /// <summary>
        /// Builds the And Clausule. A generic way to pass in as many clauses that as needed
        /// </summary>
        /// <param name="clauses"></param>
        /// <returns></returns>
        public XElement And(params XElement[] clauses)
        {
            // An empty params array is allowed and yields an And with no children.
            if (clauses == null)
            {
                throw new ArgumentNullException(nameof(clauses), "No clauses specified");
            }

            XElement andClausule = new XElement(_ns + "And");

            foreach (XElement clausule in clauses)
            {
                // An XElement that already has a parent is copied when added, so the same clause
                // can go into several groupings.
                andClausule.Add(clausule);
            }

            // Every builder method wraps its result in Expression, so the outputs of In,
            // SimpleExpression, And and Or can be nested in one another freely.
            XElement expression = new XElement(_ns + "Expression");
            expression.Add(andClausule);

            return expression;

        }

        /// <summary>
        /// Builds the Or Clausule. A generic way to pass in as many clauses that as needed
        /// </summary>
        /// <param name="clauses"></param>
        /// <returns></returns>
        public XElement Or(params XElement[] clauses)
        {
            // An empty params array is allowed and yields an Or with no children.
            if (clauses == null)
            {
                throw new ArgumentNullException(nameof(clauses), "No clauses specified");
            }

            XElement orClausule = new XElement(_ns + "Or");

            foreach (XElement clausule in clauses)
            {
                orClausule.Add(clausule);
            }

            XElement expression = new XElement(_ns + "Expression");
            expression.Add(orClausule);

            return expression;

        }

        /// <summary>
        /// A simple expression
        /// </summary>
        /// <param name="className">The class of a property for which to lookup the criteria.</param>
        /// <param name="propertyName">The property name in the class to check the criteria against.</param>
        /// <param name="operatorType">The operation type we want applying to the property for the criteria.</param>
        /// <param name="value">The value we are saying needs to meet the given operation type.</param>
        /// <returns></returns>
        public XElement SimpleExpression(string className, string propertyName, CriteriaOperatorType operatorType, string value)
        {
            XElement leftClausule = new XElement(_ns + "ValueExpressionLeft");

            var property = Property(className, propertyName);

            leftClausule.Add(property);

            // The enum is written by its member name, so renaming a CriteriaOperatorType member
            // changes the XML sent.
            XElement operatorClausule = new XElement(_ns + "Operator", operatorType);

            XElement rightClausule = new XElement(_ns + "ValueExpressionRight");
            // A null value produces an empty Value element rather than an error.
            XElement valueClausule = new XElement(_ns + "Value", value);

            rightClausule.Add(valueClausule);

            XElement simpleExpression = new XElement(_ns + "SimpleExpression");
            simpleExpression.Add(leftClausule);
            simpleExpression.Add(operatorClausule);
            simpleExpression.Add(rightClausule);

            XElement expression = new XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// A simple expression
        /// </summary>
        /// <param name="property">The property element to check the criteria against.</param>
        /// <param name="operatorType">The operation type we want applying to the property for the criteria.</param>
        /// <param name="value">The value we are saying needs to meet the given operation type.</param>
        /// <returns></returns>
        public XElement SimpleExpression(XElement property, CriteriaOperatorType operatorType, string value)
        {
            XElement leftClausule = new XElement(_ns + "ValueExpressionLeft");

            // The caller's element is used as given, so it must already be in _ns, as Property and
            // GenericProperty build it.
            leftClausule.Add(property);

            XElement operatorClausule = new XElement(_ns + "Operator", operatorType);

            XElement rightClausule = new XElement(_ns + "ValueExpressionRight");
            XElement valueClausule = new XElement(_ns + "Value", value);

            rightClausule.Add(valueClausule);

            XElement simpleExpression = new XElement(_ns + "SimpleExpression");
            simpleExpression.Add(leftClausule);
            simpleExpression.Add(operatorClausule);
            simpleExpression.Add(rightClausule);

            XElement expression = new XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// A simple expression based on the Guid of a relationship
        /// </summary>
        /// <param name="relationshipName">The name of the relationship for which to lookup the criteria.</param>
        /// <param name="isTargetSeedRole">Are we looking for relationships on the target (secondary) side of the seed (primary) side of the relationship?</param>
        /// <param name="operatorType">The operation type we want applying to the property for the criteria.</param>
        /// <param name="id">The relationship ID we're looking for.</param>
        /// <returns></returns>
        public XElement SimpleExpressionRelationship(string relationshipName, bool isTargetSeedRole, CriteriaOperatorType operatorType, Guid id)
        {
            XElement leftClausule = new XElement(_ns + "ValueExpressionLeft");

            // GenericProperty "Id" with a Context path compares the id of the related object, not
            // the seed's own id.
            XElement genericProperty = new XElement(_ns + "GenericProperty", "Id");

            if (isTargetSeedRole)
            {
                genericProperty.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}' SeedRole='Target']$", relationshipName));
            }
            else
            {
                genericProperty.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}']$", relationshipName));
            }

            leftClausule.Add(genericProperty);

            XElement operatorClausule = new XElement(_ns + "Operator", operatorType);

            XElement rightClausule = new XElement(_ns + "ValueExpressionRight");
            // The Guid is written in its default text form.
            XElement valueClausule = new XElement(_ns + "Value", id);

            rightClausule.Add(valueClausule);

            XElement simpleExpression = new XElement(_ns + "SimpleExpression");
            simpleExpression.Add(leftClausule);
            simpleExpression.Add(operatorClausule);
            simpleExpression.Add(rightClausule);

            XElement expression = new XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// A simple expression
        /// </summary>
        /// <param name="relationshipName">The name of the relationship for which to lookup the criteria.</param>
        /// <param name="seedRole">Are we looking for relationships on the target (secondary) side of the seed (primary) side of the relationship? (Target, Source).</param>
        /// <param name="className">The class of a property for which to lookup the criteria.</param>
        /// <param name="propertyName">The property name in the class to check the criteria against.</param>
        /// <param name="operatorType">The operation type we want applying to the property for the criteria.</param>
        /// <param name="value">The value we are saying needs to meet the given operation type.</param>
        /// <returns></returns>
        public XElement SimpleExpression(string relationshipName, string seedRole, string className, string propertyName, CriteriaOperatorType operatorType, string value)
        {
            XElement leftClausule = new XElement(_ns + "ValueExpressionLeft");

            // seedRole is matched against "Target" case-sensitively in Property; any other text,
            // including "Source" or null, gives the path without a seed role.
            var property = Property(relationshipName, seedRole, className, propertyName);

            leftClausule.Add(property);

            XElement operatorClausule = new XElement(_ns + "Operator", operatorType);

            XElement rightClausule = new XElement(_ns + "ValueExpressionRight");
            XElement valueClausule = new XElement(_ns + "Value", value);

            rightClausule.Add(valueClausule);

            XElement simpleExpression = new XElement(_ns + "SimpleExpression");
            simpleExpression.Add(leftClausule);
            simpleExpression.Add(operatorClausule);
            simpleExpression.Add(rightClausule);

            XElement expression = new XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// Gets the XML element for a property of a relationship
        /// </summary>
        /// <param name="relationship">The relationship through which the property we want can be found.</param>
        /// <param name="seedRole">Indicates which side of the relationship the property is on.</param>
        /// <param name="className">The class name of property we're interested in.</param>
        /// <param name="propertyName">The property name of we're interested in.</param>
        /// <returns></returns>
        public XElement Property(string relationship, string seedRole, string className, string propertyName)
        {
            XElement propertyElement = new XElement(_ns + "Property");

            // Only the exact string "Target" adds the SeedRole qualifier; "target" falls through
            // to the plain path.
            if (seedRole == "Target")
            {
                // Example: relationship "R", class "C", property "P" give
                // "$Target/Path[Relationship='R' SeedRole='Target']/Property[Type='C']/P$".
                propertyElement.Value = string.Format(CultureInfo.InvariantCulture, "$Target/Path[Relationship='{0}' SeedRole='Target']/Property[Type='{1}']/{2}$", relationship, className, propertyName);
            }
            else
            {
                propertyElement.Value = string.Format(CultureInfo.InvariantCulture, "$Target/Path[Relationship='{0}']/Property[Type='{1}']/{2}$", relationship, className, propertyName);
            }

            return propertyElement;

        }

        /// <summary>
        /// Gets the XML element for a property
        /// </summary>
        /// <param name="className">The class name of property we're interested in.</param>
        /// <param name="propertyName">The property name of we're interested in.</param>
        /// <returns></returns>
        public XElement Property(string className, string propertyName)
        {
            // Example: class "C", property "P" give "$Target/Property[Type='C']/P$"; the inputs
            // are inserted without escaping.
            XElement propertyElement = new XElement(_ns + "Property")
            {
                Value = string.Format(CultureInfo.InvariantCulture, "$Target/Property[Type='{0}']/{1}$", className, propertyName)
            };

            return propertyElement;
        }

        /// <summary>
        /// Builds a generic property
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public XElement GenericProperty(string propertyName)
        {
            XElement propertyElement = new XElement(_ns + "GenericProperty")
            {
                Value = propertyName
            };

            return propertyElement;
        }

        /// <summary>
        /// Add any additional clauses after construction
        /// </summary>
        /// <param name="clause"></param>
        public void Add(XElement clause)
        {
            // Clauses are appended in call order with no check, so every top-level part must be
            // added here; elements returned by the helpers are not part of the criteria until
            // then.
            _criteria.Add(clause);
        }

        /// <summary>
        /// Gets the <see cref="string"/> representation of the current criteria being built
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output is indented XML, since the default ToString formats the tree.
            return _criteria.ToString();
        }
    }

}
