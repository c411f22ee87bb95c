-- Dialogs for the macOS launcher. MacDialogs runs: osascript dialogs.applescript <action> [args]
-- The answer is printed on one line (paths or labels one per line); a cancel prints __CANCELLED__
-- and still exits with 0, and any other failure exits non-zero.
on run argv
	set action to item 1 of argv
	try
		if action is "question" then
			display dialog (item 2 of argv) with title "Z0MB1ES" buttons {"Cancel", "Continue"} default button "Continue" cancel button "Cancel"
			return "Continue"
		else if action is "optional-art" then
			display dialog (item 2 of argv) with title "Z0MB1ES" buttons {"Skip", "Add textures"} default button "Add textures" cancel button "Skip"
			return "Add textures"
		else if action is "sources" then
			set chosen to choose from list {"Z0MB1ES phone XAP", "I MAED textures", "Time Viking textures"} with title "Reimport assets" with prompt "Select sources to replace or add. Your saves remain intact." with multiple selections allowed
			if chosen is false then return "__CANCELLED__"
			return joined(chosen)
		else if action is "normal-kind" then
			set chosen to choose from list {"Steam directory", "Xbox 360 LIVE package"} with title "I MAED source" with prompt "Select the package you own." default items {"Steam directory"}
			if chosen is false then return "__CANCELLED__"
			return item 1 of chosen
		else if action is "xap" then
			return POSIX path of (choose file with prompt "Select supported phone XAP" of type {"xap"})
		else if action is "i-maed-steam" then
			return POSIX path of (choose folder with prompt "Select the I MAED Steam folder")
		else if action is "i-maed-360" then
			return POSIX path of (choose file with prompt "Select the I MAED Xbox 360 LIVE package")
		else if action is "time-viking-360" then
			return POSIX path of (choose file with prompt "Select the Time Viking Xbox 360 LIVE package")
		else if action is "progress" then
			-- A notification returns at once, so the import goes on while it shows.
			display notification (item 2 of argv) with title "Importing game"
			return ""
		else if action is "error" then
			display alert "Z0MB1ES" message (item 2 of argv) as critical buttons {"OK"} default button "OK"
			return ""
		else if action is "photos" then
			set picked to choose file with prompt "Choose creator photos" of type {"public.png", "public.jpeg"} with multiple selections allowed
			set photoPaths to {}
			repeat with photo in picked
				set end of photoPaths to POSIX path of photo
			end repeat
			return joined(photoPaths)
		end if
	on error number -128
		return "__CANCELLED__"
	end try
	error "Unknown dialog action: " & action
end run

on joined(values)
	set AppleScript's text item delimiters to linefeed
	set joinedText to values as text
	set AppleScript's text item delimiters to ""
	return joinedText
end joined
