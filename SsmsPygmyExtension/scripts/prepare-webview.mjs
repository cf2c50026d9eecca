// Copies a viewer build folder (by default the stand-in viewer in stubs/webview) into webview/,
// which the project copies to its output and packs into the VSIX.
// Usage: node scripts/prepare-webview.mjs [viewer build folder]
import { cpSync, existsSync, rmSync } from "node:fs";
import { dirname, join, resolve } from "node:path";
import { fileURLToPath } from "node:url";

const projectFolder = resolve(dirname(fileURLToPath(import.meta.url)), "..");
const source = process.argv[2] ? resolve(process.argv[2]) : join(projectFolder, "..", "stubs", "webview");
const target = join(projectFolder, "webview");

if (!existsSync(join(source, "index.html"))) {
  console.error(`No index.html in '${source}'.`);
  process.exit(1);
}

rmSync(target, { recursive: true, force: true });
cpSync(source, target, { recursive: true });
console.log(`Copied '${source}' to '${target}'.`);
