using SynoTro.Ai.Gt.Core;
using System.Diagnostics;using System.Globalization;using System.Threading;using System.Windows;using System.Windows.Automation;using System.Text;

namespace SynoTro.Ai.Gt.Studio;
public sealed class WindowsStudioAutomation
{
    readonly StudioMtaWorker worker=new();
    public Task<string> FillAppealAsync(StudioInstallation installation,StudioSnapshot snapshot,
        ObservedStudioProfile profile,string text,Func<bool> current,CancellationToken cancellation)
        => RunAsync(work =>
        {
            NativeExecution.RequireCurrent(current,work);
            // The profile resolves the role against this snapshot at the current time. A null
            // result means the editor is not usable.
            var qualified=profile.Resolve(StudioRole.AppealText,snapshot,DateTimeOffset.UtcNow);
            // The text must be 1 to 4000 characters.
            if (qualified is null || !snapshot.HasModal || text.Length<1 || text.Length>4000)
                throw new InvalidOperationException("appeal_editor_unavailable");
            // The handle is cast to nint so this tuple compares directly with the platform's
            // window result.
            var expected=(snapshot.ProcessId,snapshot.ProcessStarted,WindowHandle:(nint)snapshot.WindowHandle);
            var platform=new WindowsStudioPlatform();
            // The window is rechecked before the walk, again before writing, and after writing, so
            // a swap at any stage aborts.
            if (platform.Window(installation) is not {} before || before.ProcessId!=expected.ProcessId ||
                before.ProcessStarted!=expected.ProcessStarted || before.WindowHandle!=expected.WindowHandle)
                throw new InvalidOperationException("studio_window_changed");
            var root=AutomationElement.FromHandle(expected.WindowHandle);
            var walker=TreeWalker.ControlViewWalker;var matches=new List<AutomationElement>();
            int count=0;
            bool modal=false;
            Visit(root,0);

            void Visit(AutomationElement element,int depth)
            {
                NativeExecution.RequireCurrent(current,work);
                // A depth above 12, more than 500 visited elements, or an element from another
                // process aborts the walk. The count covers every visited element, not just
                // matches.
                if (depth>12 || ++count>500 || element.Current.ProcessId!=expected.ProcessId)
                    throw new InvalidOperationException("studio_window_changed");
                if (element.TryGetCurrentPattern(WindowPattern.Pattern,out var patternObject) &&
                    ((WindowPattern)patternObject).Current.IsModal) modal=true;
                var info=element.Current;
                if (info.AutomationId==qualified.AutomationId && info.ControlType==ControlType.Edit &&
                    info.Name==qualified.Name && string.Join('.',element.GetRuntimeId())==qualified.RuntimeId)
                    matches.Add(element);
                for (var child=walker.GetFirstChild(element);child is not null;child=walker.GetNextSibling(child))
                    Visit(child,depth+1);
            }
            // Filling requires a modal to be open and exactly one editable, visible, writable
            // match. Zero or two matches both fail.
            if (!modal || matches.Count!=1 || !matches[0].Current.IsEnabled || matches[0].Current.IsOffscreen ||
                !matches[0].TryGetCurrentPattern(ValuePattern.Pattern,out var valueObject) ||
                ((ValuePattern)valueObject).Current.IsReadOnly)
                throw new InvalidOperationException("appeal_editor_unavailable");
            if (platform.Window(installation) is not {} midpoint || midpoint.ProcessId!=expected.ProcessId ||
                midpoint.ProcessStarted!=expected.ProcessStarted || midpoint.WindowHandle!=expected.WindowHandle)
                throw new InvalidOperationException("studio_window_changed");
            NativeExecution.RequireCurrent(current,work);
            ((ValuePattern)valueObject).SetValue(text);NativeExecution.RequireCurrent(current,work);
            var actual=((ValuePattern)valueObject).Current.Value;
            // A mismatched readback and a changed window are both reported as a readback failure.
            if (platform.Window(installation) is not {} after || after.ProcessId!=expected.ProcessId ||
                after.ProcessStarted!=expected.ProcessStarted || after.WindowHandle!=expected.WindowHandle ||
                actual!=text)
                throw new InvalidOperationException("appeal_readback_failed");
            // Only a hash of the written text is returned, never the text itself.
            return PcResult.HashText(actual);
        },cancellation);

    internal Task<bool> SourceControlAsync(StudioInstallation installation,StudioSnapshot snapshot,
        ObservedStudioProfile profile,StudioRole role,string? value,Func<bool> current,
        CancellationToken cancellation,bool readOnly=false)
        => RunAsync(work=>
        {
            NativeExecution.RequireCurrent(current,work);
            // Relies on enum order: every role numbered at or above SourcePointer is a source
            // control, except SourceStatus, which is display only.
            if ((int)role<(int)StudioRole.SourcePointer || role==StudioRole.SourceStatus)
                throw new InvalidOperationException("invalid_source_action");
            var qualified=profile.Resolve(role,snapshot,DateTimeOffset.UtcNow) ??
                throw new InvalidOperationException("source_control_unavailable");
            var window=(snapshot.ProcessId,snapshot.ProcessStarted,WindowHandle:(nint)snapshot.WindowHandle);
            var platform=new WindowsStudioPlatform();
            // Tuple equality checks process id, start time and handle together.
            if (platform.Window(installation) is not {} before || before!=window)
                throw new InvalidOperationException("studio_window_changed");
            var root=AutomationElement.FromHandle(window.WindowHandle);
            var matches=new List<AutomationElement>();var walker=TreeWalker.ControlViewWalker;int count=0;
            Visit(root,0);
            if (matches.Count!=1 || !matches[0].Current.IsEnabled || matches[0].Current.IsOffscreen ||
                string.Join('.',matches[0].GetRuntimeId())!=qualified.RuntimeId ||
                platform.Window(installation) is not {} preMutation || preMutation!=window)
                throw new InvalidOperationException("source_control_changed");
            var control=matches[0];NativeExecution.RequireCurrent(current,work);
            if (value is not null)
            {
                const string Atmo="ATMO";
                // The conditional binds first. SourceKind accepts only the literal "ATMO".
                // SourceValue needs at most 500 characters and the fixed URL prefix. Any other
                // role reaching here is rejected.
                if (role==StudioRole.SourceKind?value!=Atmo:role!=StudioRole.SourceValue || value.Length>500 ||
                    !value.StartsWith("https://www.atmoelite.com/atmolive/assistant/output.html#token=gto_",
                        StringComparison.Ordinal))
                    throw new InvalidOperationException("invalid_source_value");
                ValuePattern? editor=null;
                NativeEffect.QueryThenEffect(()=>{
                if (!control.TryGetCurrentPattern(ValuePattern.Pattern,out var candidate))
                    throw new InvalidOperationException("source_editor_unavailable");
                NativeExecution.RequireCurrent(current,work);
                editor=(ValuePattern)candidate;
                if (editor.Current.IsReadOnly) throw new InvalidOperationException("source_editor_unavailable");
                return editor;
                },p=>{if(!readOnly)p.SetValue(value);},current,work);
                NativeExecution.RequireCurrent(current,work);
                var actual=editor!.Current.Value==value &&
                    platform.Window(installation) is {} afterEdit && afterEdit==window;
                NativeExecution.RequireCurrent(current,work);
                return actual;
            }
            // Single throws if the profile lists this role zero times or more than once.
            var selector=profile.Controls.Single(candidate=>candidate.Role==role).Selector;
            // SelectionItem is honoured only for SourcePointer. Other roles must use Invoke.
            if (role==StudioRole.SourcePointer && selector.Pattern=="SelectionItem")
            NativeEffect.QueryThenEffect(()=>control.TryGetCurrentPattern(
                SelectionItemPattern.Pattern,out var pattern)?(SelectionItemPattern)pattern:
                throw new InvalidOperationException("source_control_unavailable"),p=>p.Select(),current,work);
            else if (selector.Pattern=="Invoke")
            NativeEffect.QueryThenEffect(()=>control.TryGetCurrentPattern(InvokePattern.Pattern,out var pattern)?
                (InvokePattern)pattern:throw new InvalidOperationException("source_control_unavailable"),p=>p.Invoke(),
                current,work);
            else throw new InvalidOperationException("source_control_unavailable");
            NativeExecution.RequireCurrent(current,work);
            // True only if the same window survived the action. The action itself is not verified.
            return platform.Window(installation) is {} after && after==window;
            void Visit(AutomationElement element,int depth)
            {
                NativeExecution.RequireCurrent(current,work);
                if (depth>12 || ++count>500 || element.Current.ProcessId!=snapshot.ProcessId)
                    throw new InvalidOperationException("studio_window_changed");
                var info=element.Current;
                // Names are compared after SafeName because snapshots store sanitized names. A
                // control whose name holds a token prefix therefore matches a profile entry with
                // an empty name.
                if (info.AutomationId==qualified.AutomationId &&
                    SafeName(info.Name??"")==qualified.Name &&
                    info.ControlType.ProgrammaticName=="ControlType."+qualified.ControlType)
                    matches.Add(element);
                for (var child=walker.GetFirstChild(element);child is not null;child=walker.GetNextSibling(child))
                    Visit(child,depth+1);
            }
        },cancellation);

    /// <summary>
    /// Any name carrying one of these token markers is blanked, so secrets never enter snapshots or
    /// matching.
    /// </summary>
    internal static string SafeName(string name)
        => name.Contains("#token=",StringComparison.OrdinalIgnoreCase) || name.Contains("gto_",StringComparison.Ordinal) ||
            name.Contains("gtd_",StringComparison.Ordinal) || name.Contains("gpc_",StringComparison.Ordinal) ||
            name.Contains("gpa_",StringComparison.Ordinal)?"":name;

    public Task<StudioSnapshot> InspectAsync(StudioInstallation installation,
        (int ProcessId,long ProcessStarted,nint WindowHandle) window,CancellationToken cancellationToken)
        => RunAsync(work =>
        {
            using var process=Process.GetProcessById(window.ProcessId);
            // ProcessStarted is UTC ticks of the start time. A restarted process with a reused id
            // therefore fails here.
            if (process.MainModule?.FileName!=installation.Path ||
                process.StartTime.ToUniversalTime().Ticks!=window.ProcessStarted ||
                process.MainWindowHandle!=window.WindowHandle) throw new InvalidOperationException("studio_window_changed");
            var root=AutomationElement.FromHandle(window.WindowHandle);
            var controls=new List<StudioControl>();var walker=TreeWalker.ControlViewWalker;
            var modal=false;var textLength=0;
            Visit(root,0);
            var post=new WindowsStudioPlatform().Window(installation);
            if (post!=window) throw new InvalidOperationException("studio_window_changed");
            // The snapshot is stamped after the post-walk window check, so a returned snapshot
            // always matches the window it describes.
            return new StudioSnapshot(installation.Identity,installation.Version,window.ProcessId,window.WindowHandle,DateTimeOffset.UtcNow,controls.ToArray(),
                window.ProcessStarted,root.Current.ClassName,modal);
            void Visit(AutomationElement element,int depth,string parent="")
            {
                work.ThrowIfCancellationRequested();
                // The check runs before each add, so a snapshot holds at most 500 controls.
                if (depth>12 || controls.Count>=500) throw new InvalidOperationException("studio_tree_too_large");
                var info=element.Current;if (info.ProcessId!=window.ProcessId) throw new InvalidOperationException("studio_window_changed");
                var name=SafeName(info.Name??"");
                var id=info.AutomationId??"";
                // The running total spans the whole tree. For example, 100 controls averaging 300
                // characters exceed the 32,768 budget.
                textLength+=(name.Length+id.Length);
                if (name.Length>2000 || id.Length>200 || textLength>32_768)
                    throw new InvalidOperationException("studio_tree_too_large");
                if (element.TryGetCurrentPattern(WindowPattern.Pattern,out var pattern) && ((WindowPattern)pattern).Current.IsModal)
                    modal=true;
                // Reduces identifiers such as "InvokePatternIdentifiers.Pattern" to "Invoke", the
                // form later tested against selector.Pattern.
                var patterns=element.GetSupportedPatterns().Select(p=>p.ProgrammaticName.Replace("PatternIdentifiers.Pattern","")).ToArray();
                var runtimeId=string.Join('.',element.GetRuntimeId());var r=info.BoundingRectangle;
                controls.Add(new StudioControl(id,info.ControlType.ProgrammaticName.Replace("ControlType.",""),name,info.IsEnabled,info.IsOffscreen,patterns,runtimeId,parent,
                    r.Left,r.Top,r.Width,r.Height));
                for (var child=walker.GetFirstChild(element);child is not null;child=walker.GetNextSibling(child))
                    Visit(child,depth+1,runtimeId);
            }
        },cancellationToken);

    public Task InvokeAsync(StudioInstallation installation,
        (int ProcessId,long ProcessStarted,nint WindowHandle) window,StudioSelector selector,string runtimeId,
        Func<bool> current,CancellationToken cancellationToken)
        => RunAsync(work =>
        {
            NativeExecution.RequireCurrent(current,work);
            // The installation is resolved again, so a replaced executable aborts before any tree
            // access.
            if (new WindowsStudioPlatform().Resolve()!=installation)
                throw new InvalidOperationException("studio_identity_changed");
            using var process=Process.GetProcessById(window.ProcessId);
            if (process.MainModule?.FileName!=installation.Path ||
                process.StartTime.ToUniversalTime().Ticks!=window.ProcessStarted ||
                process.MainWindowHandle!=window.WindowHandle) throw new InvalidOperationException("studio_window_changed");
            var root=AutomationElement.FromHandle(window.WindowHandle);
            var matches=new List<AutomationElement>();var walker=TreeWalker.ControlViewWalker;int count=0;
            Visit(root,0);
            if (matches.Count!=1 || !matches[0].Current.IsEnabled || matches[0].Current.IsOffscreen ||
                string.Join('.',matches[0].GetRuntimeId())!=runtimeId ||
                !matches[0].TryGetCurrentPattern(InvokePattern.Pattern,out var pattern))
                throw new InvalidOperationException("studio_control_changed");
            // The process is reopened right before invoking, to catch a restart during the walk.
            using var final=Process.GetProcessById(window.ProcessId);
            if (final.MainModule?.FileName!=installation.Path ||
                final.StartTime.ToUniversalTime().Ticks!=window.ProcessStarted ||
                final.MainWindowHandle!=window.WindowHandle) throw new InvalidOperationException("studio_window_changed");
            NativeExecution.RequireCurrent(current,work);
            ((InvokePattern)pattern).Invoke();return true;
            void Visit(AutomationElement element,int depth)
            {
                NativeExecution.RequireCurrent(current,work);
                if (depth>12 || ++count>500) throw new InvalidOperationException("studio_tree_too_large");
                var info=element.Current;
                // Unlike appeal filling, invoking refuses to act while any modal window is in the
                // tree.
                if (info.ProcessId!=window.ProcessId || element.TryGetCurrentPattern(WindowPattern.Pattern,out var modalObject) && ((WindowPattern)modalObject).Current.IsModal)
                    throw new InvalidOperationException("studio_window_changed");
                if (info.AutomationId==selector.AutomationId && info.ControlType==ControlType.Button && info.Name==selector.Name)
                    matches.Add(element);
                for (var child=walker.GetFirstChild(element);child is not null;child=walker.GetNextSibling(child)) Visit(child,depth+1);
            }
        },cancellationToken);
    private async Task<T> RunAsync<T>(Func<CancellationToken,T> action,CancellationToken cancellationToken)
    {
        // Cancellation and the codes thrown in the bodies pass through unchanged. Every other
        // SystemException surfaces as studio_uia_unavailable, with the original as its inner
        // exception.
        try { return await worker.RunAsync(action,cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (error is not OperationCanceledException and SystemException && error.GetType()!=typeof(InvalidOperationException))
        { throw new InvalidOperationException("studio_uia_unavailable",error); }
    }
}
