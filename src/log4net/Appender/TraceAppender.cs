#define TRACE
using System;
using System.Diagnostics;

using log4net.Core;
using log4net.Util;
using log4net.Layout;

namespace log4net.Appender
{
	/// <summary>
	/// Appends log events to the <see cref="System.Diagnostics.Trace"/> system.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The application controls the <see cref="System.Diagnostics.Trace"/> 
	/// destination. Redirect the Trace output to destinations other than 
	/// the console, for example a text file. 
	/// This appender requires that the <c>TRACE</c> flag is set when compiling.
	/// </para>
	/// </remarks>
	public class TraceAppender : AppenderSkeleton
	{
		#region Public Instance Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="TraceAppender" /> class.
		/// </summary>
		/// <remarks>
		/// Default constructor.
		/// </remarks>
		public TraceAppender() 
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TraceAppender" /> class.
		/// </summary>
		/// <param name="layout">the layout to use with this appender</param>
		/// <remarks>
		/// This constructor is provided to allow the <see cref="PatternLayout"/>
		/// to be created in code rather than using the configuration file.
		/// </remarks>
		[Obsolete("Instead use the default constructor and set the Layout property")]
		public TraceAppender(ILayout layout) 
		{
			this.Layout = layout;
		}

		#endregion Public Instance Constructors

		#region Public Instance Properties

		/// <summary>
		/// Flag to indicate if <see cref="Trace.Flush()"/> should be called after each
		/// event is logged.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If the <see cref="System.Diagnostics.Trace.AutoFlush"/> property is
		/// set to <c>true</c> then the <see cref="System.Diagnostics.Trace"/>
		/// system will automatically flush after every write.
		/// </para>
		/// <para>
		/// If the immediate flush is set to <c>false</c>, and <see cref="System.Diagnostics.Trace.AutoFlush"/>
		/// is also <c>false</c>, then an event log buffer may not be
		/// flushed until the <see cref="log4net.LogManager.Flush"/> or
		/// <see cref="AppenderSkeleton.OnClose"/> methods are
		/// called.
		/// </para>
		/// <para>The default value is <c>true</c>.</para>
		/// </remarks>
		public bool ImmediateFlush 
		{
			get { return m_immediateFlush; }
			set { m_immediateFlush = value; }
		}

		/// <summary>
		/// Layout used to render the category of each event.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Category based logging writes the logger name as a
		/// category. To specify how the name of the logger is 
        /// outputed use <see cref="Category"/> property.
		/// </para>
		/// </remarks>
        public PatternLayout Category
        {
            get { return m_category; }
            set { m_category = value; }
        }

		#endregion Public Instance Properties

        #region Private Instance Variables

        private bool m_immediateFlush = true;
        /// <summary>
        /// The category pattern defaults to the logger name. Category must not be null, because
        /// Append formats it for every event.
        /// </summary>
        private PatternLayout m_category = new PatternLayout("%logger");

        #endregion // Private Instance Variables

        #region Override implementation of AppenderSkeleton

        /// <summary>
        /// This method is called by the <see cref="AppenderSkeleton.DoAppend(LoggingEvent)"/> method.
        /// </summary>
        /// <param name="loggingEvent">the event to log</param>
        /// <remarks>
        /// <para>
        /// Writes the event to the <see cref="System.Diagnostics.Trace"/> system.
        /// </para>
        /// </remarks>
        protected override void Append(LoggingEvent loggingEvent) 
		{
		    // The file's #define TRACE keeps this call compiled in, since Trace methods are
		    // dropped by the compiler when TRACE is undefined. The second argument is the trace
		    // category, so listeners receive the rendered message filed under the logger name.
		    Trace.Write(RenderLoggingEvent(loggingEvent), m_category.Format(loggingEvent));

		    // Flushing after every event keeps output current but costs a flush per event. When
		    // this is false and Trace.AutoFlush is also false, entries can stay buffered until
		    // LogManager.Flush or the appender closes.
		    if (m_immediateFlush)
			{
				Trace.Flush();
			}
		}

		/// <summary>
		/// The TraceAppender requires a layout.
		/// </summary>
		/// <value><c>true</c></value>
		/// <remarks>
		/// This property always returns <c>true</c> as the <see cref="TraceAppender"/>
		/// requires a layout be specified.
		/// </remarks>
		override protected bool RequiresLayout
		{
			// Returning true makes the base class report an error and skip the event when no
			// Layout is set.
			get { return true; }
		}

		#endregion Override implementation of AppenderSkeleton
	}
}
