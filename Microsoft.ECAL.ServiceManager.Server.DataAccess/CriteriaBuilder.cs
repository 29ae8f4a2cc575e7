/*
 * Builds criteria XML for management queries out of small clauses, all in the one criteria
 * namespace. Each clause builder (In, And, Or, SimpleExpression, SimpleExpressionRelationship)
 * returns its result inside an Expression element, so results can be nested straight into And or
 * Or, which return Expressions too. Property and GenericProperty return bare property elements for
 * the left side of a comparison. Callers compose clauses, pass the top one to Add, which appends
 * it under the root Criteria element made in the constructor, and then call ToString for the XML
 * text. The root is the only state the builder keeps between calls.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.EnterpriseManagement.Internal;
using System;
using System.Linq;

namespace Microsoft.ECAL.ServiceManager.Server.DataAccess
{
    public class CriteriaBuilder
    {
        /// <summary>
        /// Namespace put on every element name, so the whole tree serializes under the single
        /// criteria namespace.
        /// </summary>
        private readonly System.Xml.Linq.XNamespace _ns;
        /// <summary>
        /// Root Criteria element that Add appends to and ToString serializes, so one instance
        /// builds one criteria document.
        /// </summary>
        private readonly System.Xml.Linq.XElement _criteria;

        /// <summary>
        /// Used both as the GenericProperty text and as the indexer key for reading ids from
        /// wrapped objects.
        /// </summary>
        private const string IdPropertyName = "Id";

        public CriteriaBuilder()
        {
            _ns = @"http://Microsoft.EnterpriseManagement.Core.Criteria/";
            _criteria = new System.Xml.Linq.XElement(_ns + "Criteria");
        }

        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists",
            Justification = "List<IWrappedManagementObject> is a direct output of object query methods")]
        public System.Xml.Linq.XElement In(string relationship, bool isTargetSeedRole,
            IEnumerable<IWrappedManagementObject> values)
        {
            // Each object's Id value is turned into text and parsed as a Guid, so an Id that is
            // not a Guid string makes new Guid throw. Select is deferred: the first item is parsed
            // by the emptiness check in the Guid overload and every item again in its loop.
            return In(
                relationship,
                isTargetSeedRole,
                values.Select(o => new Guid(o[IdPropertyName].ToString())));
        }

        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists",
            Justification = "List<WrappedManagementObject> is a direct output of object query methods")]
        public System.Xml.Linq.XElement In(string relationship, bool isTargetSeedRole, IEnumerable<Guid> ids)
        {
            // Null and empty sequences are both rejected with ArgumentNullException, so this In
            // clause always carries at least one Value.
            if (ids == null || !ids.Any())
            {
                throw new ArgumentNullException("ids", "No ids specified");
            }

            System.Xml.Linq.XElement inElement = new System.Xml.Linq.XElement(_ns + "In");
            System.Xml.Linq.XElement property = new System.Xml.Linq.XElement(_ns + "GenericProperty", IdPropertyName);

            // The Path sends the Id property through the named relationship from the context
            // object, with SeedRole='Target' added when asked. Example: relationship R and true
            // give $Context/Path[Relationship='R' SeedRole='Target']$, and false gives
            // $Context/Path[Relationship='R']$.
            if (isTargetSeedRole)
            {
                property.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}' SeedRole='Target']$", relationship));
            }
            else
            {
                property.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}']$", relationship));
            }

            inElement.Add(property);

            System.Xml.Linq.XElement values = new System.Xml.Linq.XElement(_ns + "Values");

            // One Value child per id, with the Guid written as its text form by XElement.
            foreach (var objectId in ids)
            {
                values.Add(new System.Xml.Linq.XElement(_ns + "Value", objectId));
            }

            inElement.Add(values);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(inElement);

            // Result shape: Expression > In > GenericProperty with Path, then Values > Value for
            // each id.
            return expression;
        }

        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists",
            Justification = "List<WrappedManagementObject> is a direct output of object query methods")]
        public System.Xml.Linq.XElement In(List<IWrappedManagementObject> values)
        {
            // Unlike the Guid overload, this one writes no Path attribute and accepts an empty
            // list, which yields an empty Values element.
            if (values == null)
            {
                throw new ArgumentNullException("values", "No values specified");
            }

            System.Xml.Linq.XElement inElement = new System.Xml.Linq.XElement(_ns + "In");
            System.Xml.Linq.XElement property = new System.Xml.Linq.XElement(_ns + "GenericProperty", IdPropertyName);
            inElement.Add(property);

            System.Xml.Linq.XElement vals = new System.Xml.Linq.XElement(_ns + "Values");

            foreach (var v in values)
            {
                // The indexer value is written as it stands, with none of the Guid parsing that
                // the sequence overload does.
                vals.Add(new System.Xml.Linq.XElement(_ns + "Value", v[IdPropertyName]));
            }

            inElement.Add(vals);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(inElement);

            return expression;
        }

        /// <summary>
        /// Clauses are added in argument order. XElement.Add copies an element that already has a
        /// parent, so one clause can be reused in several groups. Zero clauses give an empty And;
        /// only a null array is rejected.
        /// </summary>
        public System.Xml.Linq.XElement And(params System.Xml.Linq.XElement[] clauses)
        {
            if (clauses == null)
            {
                throw new ArgumentNullException("clauses", "No clauses specified");
            }

            System.Xml.Linq.XElement andElement = new System.Xml.Linq.XElement(_ns + "And");

            foreach (var criteriaClause in clauses)
            {
                andElement.Add(criteriaClause);
            }

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(andElement);

            return expression;
        }

        /// <summary>
        /// Same structure and rules as And, with an Or element.
        /// </summary>
        public System.Xml.Linq.XElement Or(params System.Xml.Linq.XElement[] clauses)
        {
            if (clauses == null)
            {
                throw new ArgumentNullException("clauses", "No clauses specified");
            }

            System.Xml.Linq.XElement orElement = new System.Xml.Linq.XElement(_ns + "Or");

            foreach (var criteriaClause in clauses)
            {
                orElement.Add(criteriaClause);
            }

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(orElement);

            return expression;
        }

        /// <summary>
        /// The left side is a $Target property path, the operator is the enum member name and the
        /// right side is the value as text. Example: class C, property P and value 5 give
        /// $Target/Property[Type='C']/P$ compared with Value 5.
        /// </summary>
        public System.Xml.Linq.XElement SimpleExpression(string className, string propertyName, CriteriaOperatorType operatorType, string value)
        {
            System.Xml.Linq.XElement valueExpressionLeft = new System.Xml.Linq.XElement(_ns + "ValueExpressionLeft");
            System.Xml.Linq.XElement property = Property(className, propertyName);
            valueExpressionLeft.Add(property);

            // ToString on the enum yields the member name, which becomes the Operator element's
            // text.
            System.Xml.Linq.XElement op = new System.Xml.Linq.XElement(_ns + "Operator", operatorType.ToString());
            System.Xml.Linq.XElement valueExpressionRight = new System.Xml.Linq.XElement(_ns + "ValueExpressionRight");

            // XElement escapes XML special characters such as < and & in the value when it is
            // serialized.
            System.Xml.Linq.XElement valueElement = new System.Xml.Linq.XElement(_ns + "Value", value);
            valueExpressionRight.Add(valueElement);

            System.Xml.Linq.XElement simpleExpression = new System.Xml.Linq.XElement(_ns + "SimpleExpression");
            simpleExpression.Add(valueExpressionLeft);
            simpleExpression.Add(op);
            simpleExpression.Add(valueExpressionRight);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// Same structure as the class/property overload, but the caller supplies the left-side
        /// element, for example one from GenericProperty or Property.
        /// </summary>
        public System.Xml.Linq.XElement SimpleExpression(System.Xml.Linq.XElement property, CriteriaOperatorType operatorType, string value)
        {
            System.Xml.Linq.XElement valueExpressionLeft = new System.Xml.Linq.XElement(_ns + "ValueExpressionLeft");
            valueExpressionLeft.Add(property);

            System.Xml.Linq.XElement op = new System.Xml.Linq.XElement(_ns + "Operator", operatorType.ToString());
            System.Xml.Linq.XElement valueExpressionRight = new System.Xml.Linq.XElement(_ns + "ValueExpressionRight");

            System.Xml.Linq.XElement valueElement = new System.Xml.Linq.XElement(_ns + "Value", value);
            valueExpressionRight.Add(valueElement);

            System.Xml.Linq.XElement simpleExpression = new System.Xml.Linq.XElement(_ns + "SimpleExpression");
            simpleExpression.Add(valueExpressionLeft);
            simpleExpression.Add(op);
            simpleExpression.Add(valueExpressionRight);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// Compares the Id reached through a relationship path with one Guid, the single-value
        /// counterpart of the Guid In overload; the Path rule is the same as In's.
        /// </summary>
        public System.Xml.Linq.XElement SimpleExpressionRelationship(string relationshipName, bool isTargetSeedRole,
                                                   CriteriaOperatorType operatorType, Guid id)
        {
            System.Xml.Linq.XElement valueExpressionLeft = new System.Xml.Linq.XElement(_ns + "ValueExpressionLeft");
            System.Xml.Linq.XElement property = new System.Xml.Linq.XElement(_ns + "GenericProperty", IdPropertyName);

            if (isTargetSeedRole)
            {
                property.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}' SeedRole='Target']$", relationshipName));
            }
            else
            {
                property.SetAttributeValue("Path", string.Format(CultureInfo.InvariantCulture, "$Context/Path[Relationship='{0}']$", relationshipName));
            }

            valueExpressionLeft.Add(property);

            System.Xml.Linq.XElement op = new System.Xml.Linq.XElement(_ns + "Operator", operatorType.ToString());
            System.Xml.Linq.XElement valueExpressionRight = new System.Xml.Linq.XElement(_ns + "ValueExpressionRight");

            System.Xml.Linq.XElement valueElement = new System.Xml.Linq.XElement(_ns + "Value", id);
            valueExpressionRight.Add(valueElement);

            System.Xml.Linq.XElement simpleExpression = new System.Xml.Linq.XElement(_ns + "SimpleExpression");
            simpleExpression.Add(valueExpressionLeft);
            simpleExpression.Add(op);
            simpleExpression.Add(valueExpressionRight);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// The left side reaches className and propertyName through a relationship, using the
        /// four-argument Property.
        /// </summary>
        public System.Xml.Linq.XElement SimpleExpression(string relationshipName, string seedRole, string className, string propertyName,
                                                        CriteriaOperatorType operatorType, string value)
        {
            System.Xml.Linq.XElement valueExpressionLeft = new System.Xml.Linq.XElement(_ns + "ValueExpressionLeft");

            // Property
            System.Xml.Linq.XElement property = Property(relationshipName, seedRole, className, propertyName);
            valueExpressionLeft.Add(property);

            System.Xml.Linq.XElement op = new System.Xml.Linq.XElement(_ns + "Operator", operatorType.ToString());
            System.Xml.Linq.XElement valueExpressionRight = new System.Xml.Linq.XElement(_ns + "ValueExpressionRight");

            // Value
            System.Xml.Linq.XElement valueElement = new System.Xml.Linq.XElement(_ns + "Value", value);
            valueExpressionRight.Add(valueElement);

            System.Xml.Linq.XElement simpleExpression = new System.Xml.Linq.XElement(_ns + "SimpleExpression");
            simpleExpression.Add(valueExpressionLeft);
            simpleExpression.Add(op);
            simpleExpression.Add(valueExpressionRight);

            System.Xml.Linq.XElement expression = new System.Xml.Linq.XElement(_ns + "Expression");
            expression.Add(simpleExpression);

            return expression;
        }

        /// <summary>
        /// seedRole is compared with "Target" exactly and case-sensitively; any other value,
        /// including null or "target", builds the path with no SeedRole predicate. Example: R,
        /// Target, C and P give $Target/Path[Relationship='R'
        /// SeedRole='Target']/Property[Type='C']/P$.
        /// </summary>
        public System.Xml.Linq.XElement Property(string relationship, string seedRole, string className, string propertyName)
        {
            System.Xml.Linq.XElement property = new System.Xml.Linq.XElement(_ns + "Property");

            if (seedRole == "Target")
            {
                property.Value = string.Format(CultureInfo.InvariantCulture,
                    "$Target/Path[Relationship='{0}' SeedRole='Target']/Property[Type='{1}']/{2}$",
                    relationship,
                    className,
                    propertyName);
            }
            else
            {
                property.Value = string.Format(CultureInfo.InvariantCulture,
                    "$Target/Path[Relationship='{0}']/Property[Type='{1}']/{2}$",
                    relationship,
                    className,
                    propertyName);
            }

            return property;
        }

        /// <summary>
        /// Path to a property of the target object itself, for example
        /// $Target/Property[Type='C']/P$.
        /// </summary>
        public System.Xml.Linq.XElement Property(string className, string propertyName)
        {
            System.Xml.Linq.XElement property = new System.Xml.Linq.XElement(_ns + "Property");
            property.Value = string.Format(CultureInfo.InvariantCulture,
                                           "$Target/Property[Type='{0}']/{1}$",
                                           className,
                                           propertyName);

            return property;
        }

        /// <summary>
        /// Creates GenericProperty tag (without Path).
        /// </summary>
        /// <param name="propertyName">Name of property</param>
        /// <returns>Xml element with GenericProperty</returns>
        public System.Xml.Linq.XElement GenericProperty(string propertyName)
        {
            // Its text is the bare property name, the same form In writes before adding its Path
            // attribute.
            System.Xml.Linq.XElement genericPropertyElement = new System.Xml.Linq.XElement(_ns + "GenericProperty");
            genericPropertyElement.Value = propertyName;
            return genericPropertyElement;
        }

        /// <summary>
        /// Each call adds another sibling under Criteria; clauses added this way are not joined
        /// with And or Or.
        /// </summary>
        public void Add(System.Xml.Linq.XElement clause)
        {
            _criteria.Add(clause);
        }

        /// <summary>
        /// Serializes the root with everything added so far; before any Add this gives an empty
        /// Criteria element.
        /// </summary>
        public override string ToString()
        {
            return _criteria.ToString();
        }
    }
}
