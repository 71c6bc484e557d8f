/*
 * Tracks the setup wizard's game-folder step: it asks the compiler client for candidate
 * installations, exposes them with a default selection, and checks folder choices. InitializeAsync
 * resets the selection, decides IncludeVisualStudioCode, loads and checks candidates, and selects
 * the first one. If discovery fails with one of the listed exception types, the list is cleared
 * and the user sees a Browse hint; the exception message goes to TechnicalDetails. SelectAsync
 * validates a browsed path through the same client, and ValidateGameFolder then accepts only that
 * selected path. Cancellation is always rethrown rather than shown as an error.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace IxneTo;
public sealed class SetupEnvironment(ICompilerSetupClient compiler,
 Func<bool>? detectVisualStudioCode=null,bool visualStudioCodeSelected=true):ISetupEnvironment
{ private ICompilerSetupClient compilerClient=compiler;private Func<bool>? visualStudioCodeDetector=detectVisualStudioCode;private bool visualStudioCodeRequested=visualStudioCodeSelected;public bool IsPreview=>false;public bool IncludeVisualStudioCode{get;private set;}
 public IReadOnlyList<DetectedInstallation>Installations{get;private set;}=Array.Empty<DetectedInstallation>();
 public string? DiscoveryError{get;private set;}
 public string TechnicalDetails{get;private set;}=""; public bool FailNextRun{get;set;} public int InstallationCount=>
     Installations.Count; public DetectedInstallation? Selected{get;private set;} private string? selectionError; public SetupOrchestration Orchestration{get;}=new SetupOrchestration(compiler,SetupOrchestration.CaptureOriginalUser());
 public async Task InitializeAsync(System.Threading.CancellationToken cancellation)
 { Selected=null;DiscoveryError=null;IncludeVisualStudioCode=visualStudioCodeRequested&&(visualStudioCodeDetector??VisualStudioCodeDetection.IsAvailable)();
  try{var found=await compilerClient.DiscoverAsync(cancellation);
   // Roots are compared case-insensitively, so "C:\Game" and "c:\game" count once: Distinct gives
   // 1 against a count of 2, and the throw lands in the catch below.
   if(found.Select(c=>c.Root).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=found.Count)
    throw new InvalidDataException("Compiler returned duplicate candidates.");
   Installations=found.Select(c=>c.Display).ToArray();
   // An empty result leaves Selected null.
   if(Installations.Count>0)Selected=Installations[0];}
  catch(OperationCanceledException){throw;}
  catch(Exception e)when(e is InvalidDataException or IOException or JsonException or KeyNotFoundException or InvalidOperationException or Win32Exception)
  { Installations=Array.Empty<DetectedInstallation>();
   DiscoveryError="Setup could not search for installations. Click Browse to select your game folder.";
   TechnicalDetails=e.Message;} }
 public async Task<DetectedInstallation?> SelectAsync(string path,System.Threading.CancellationToken cancellation)
 {
  // A blank path returns null without setting selectionError, so ValidateGameFolder then falls
  // back to the generic prompt.
  Selected=null;selectionError=null;
  if(string.IsNullOrWhiteSpace(path))return null;
  // Checking cancellation after the await means a result that arrives late is not stored in
  // Selected.
  try{var hit=await compilerClient.ValidateAsync(path,cancellation);cancellation.ThrowIfCancellationRequested();return Selected=hit.Display;}
  catch(OperationCanceledException){throw;}
  catch(Exception e)when(e is InvalidDataException or IOException or JsonException or KeyNotFoundException or InvalidOperationException or Win32Exception)
  { selectionError="The selected folder does not appear to be a valid Neverwinter Nights 2: EE installation.";
   TechnicalDetails=e.Message;return null;}
 }
 public string? ValidateGameFolder(string? value)
  =>Selected is not null&&Selected.Path==value?null:selectionError ?? "Please select a Neverwinter Nights 2: EE installation.";
 public string? ValidateInstallFolder(string? value)=>
     FolderValidation.Validate(value);
}
